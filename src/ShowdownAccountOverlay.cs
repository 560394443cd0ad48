/*
 * Builds one persistent canvas holding a top-right ACCOUNT button and a hidden full-screen account
 * window, and passes each button press on to the account manager. Create makes the object after
 * the first scene load, Awake keeps a single instance, and Start connects to the manager before it
 * builds the controls. From then on, every StateChanged event from the manager calls RefreshView.
 * RefreshView picks which controls show and fills the status and message lines from the manager's
 * sign-in, guest and busy state. A SetButtonVisible call made before Start is stored and applied
 * when the button is built.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The floating ACCOUNT button and the account window over every screen: sign in, register,
    /// play as guest and sign out, with the account service's error text.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class ShowdownAccountOverlay : MonoBehaviour
    {
        private ShowdownAccountManager _account;
        private RectTransform _canvasRoot;
        private Button _accountButton;
        private GameObject _window;
        private Text _status;
        private Text _message;
        private InputField _username;
        private InputField _password;
        private Button _signIn;
        private Button _register;
        private Button _guest;
        private Button _signOut;
        /// <summary>
        /// Holds a SetButtonVisible request that arrives before Start has built the button, so
        /// BuildButton can apply it then.
        /// </summary>
        private bool _buttonRequestedVisible = true;

        public static ShowdownAccountOverlay Instance { get; private set; }
        /// <summary>
        /// Stays false until Start has built the window, and again whenever the backdrop is hidden.
        /// </summary>
        public bool IsOpen => _window != null && _window.activeSelf;

        /// <summary>
        /// Runs once after the first scene loads, and returns without creating anything when an
        /// overlay object already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (UnityEngine.Object.FindAnyObjectByType<ShowdownAccountOverlay>() != null) return;
            var go = new GameObject("31 SHOWDOWN - Account UI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ShowdownAccountOverlay>();
        }

        private void Awake()
        {
            // A second overlay destroys its whole GameObject and returns before touching Instance,
            // so the first overlay stays the only one.
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // EnsureExists creates the manager if there is none. The handler is attached before
            // the UI exists, and any event raised in that gap is ignored because RefreshView
            // returns while _window is null.
            _account = ShowdownAccountManager.EnsureExists();
            _account.StateChanged += RefreshView;
            Canvas canvas = UIFactory.CreateCanvas();
            canvas.name = "31 SHOWDOWN - Account Canvas";
            canvas.transform.SetParent(transform, false);
            // Above the social layer (515), so the window covers its button.
            canvas.sortingOrder = 520;
            _canvasRoot = (RectTransform)canvas.transform;
            BuildButton();
            BuildWindow();
            RefreshView();
        }

        private void OnDestroy()
        {
            // Detaching matters because the manager may live on after this overlay is gone and
            // would otherwise call back into a destroyed object.
            if (_account != null) _account.StateChanged -= RefreshView;
            if (Instance == this) Instance = null;
        }

        public void OpenAccount()
        {
            if (_window == null) return;
            _window.SetActive(true);
            // Moving the backdrop to the end of the canvas draws it over the ACCOUNT button.
            _window.transform.SetAsLastSibling();
            RefreshView();
        }

        public void CloseAccount()
        {
            if (_window != null) _window.SetActive(false);
        }

        public void SetButtonVisible(bool visible)
        {
            _buttonRequestedVisible = visible;
            if (_accountButton != null) _accountButton.gameObject.SetActive(visible);
        }

        private void BuildButton()
        {
            _accountButton = UIFactory.CreateButton(_canvasRoot, "ACCOUNT", OpenAccount, UIFactory.PanelSoft, new Vector2(178f, 44f));
            var rect = _accountButton.GetComponent<RectTransform>();
            // With both anchor and pivot at the top-right corner, the anchored position counts
            // from that corner: 430 units left and 56 down.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // Beside the SOCIAL button in the top-right corner.
            rect.anchoredPosition = new Vector2(-430f, -56f);
            _accountButton.gameObject.SetActive(_buttonRequestedVisible);
        }

        private void BuildWindow()
        {
            // The full-canvas, 86% black backdrop is the object shown and hidden as the window, so
            // the panel and all its controls appear and disappear together.
            var backdrop = UIFactory.CreatePanel(_canvasRoot, "Account Backdrop", new Color(0f, 0f, 0f, .86f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _window = backdrop.gameObject;
            var panel = UIFactory.CreatePanel(backdrop.transform, "Account Panel", new Color32(12, 25, 29, 252), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // The other controls are placed by offsets from the centre of this 720 by 620 panel.
            // From top to bottom: title at +255, status at +195, inputs at +125 and +55, sign-in
            // and register at -20, guest or sign-out at -92, message at -165, close at -250.
            UIFactory.SetCenteredRect(panel.rectTransform, Vector2.zero, new Vector2(720f, 620f));
            var title = UIFactory.CreateText(panel.transform, "Title", "ACCOUNT", 38, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 255f), new Vector2(640f, 60f));
            _status = UIFactory.CreateText(panel.transform, "Status", string.Empty, 20, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_status.rectTransform, new Vector2(0f, 195f), new Vector2(640f, 40f));

            _username = CreateInput(panel.transform, "Username", false, new Vector2(0f, 125f));
            _password = CreateInput(panel.transform, "Password", true, new Vector2(0f, 55f));
            // The lambdas read the input fields at click time, so they always send what is typed
            // at that moment.
            _signIn = CreateButton(panel.transform, "SIGN IN", () => _account.SignIn(_username.text, _password.text), UIFactory.Accent, new Vector2(-135f, -20f), new Vector2(250f, 54f));
            _register = CreateButton(panel.transform, "REGISTER", () => _account.Register(_username.text, _password.text), UIFactory.PanelSoft, new Vector2(135f, -20f), new Vector2(250f, 54f));
            _guest = CreateButton(panel.transform, "PLAY AS GUEST", () => _account.PlayAsGuest(), UIFactory.PanelSoft, new Vector2(0f, -92f), new Vector2(520f, 50f));
            // Sign-out takes the same spot as the guest button. RefreshView shows the guest button
            // only when signed out and sign-out only when signed in, so the two never overlap.
            _signOut = CreateButton(panel.transform, "SIGN OUT", () => _account.SignOut(), UIFactory.Danger, new Vector2(0f, -92f), new Vector2(520f, 50f));

            _message = UIFactory.CreateText(panel.transform, "Message", string.Empty, 18, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Normal);
            UIFactory.SetCenteredRect(_message.rectTransform, new Vector2(0f, -165f), new Vector2(640f, 60f));
            CreateButton(panel.transform, "CLOSE", CloseAccount, UIFactory.PanelSoft, new Vector2(0f, -250f), new Vector2(220f, 46f));
            _window.SetActive(false);
        }

        /// <summary>
        /// The size is given both to the factory and to SetCenteredRect, and the position is an
        /// offset from the parent's centre.
        /// </summary>
        private static Button CreateButton(Transform parent, string label, System.Action onClick, Color color, Vector2 position, Vector2 size)
        {
            Button button = UIFactory.CreateButton(parent, label, onClick, color, size);
            UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), position, size);
            return button;
        }

        private static InputField CreateInput(Transform parent, string name, bool password, Vector2 position)
        {
            // The background image itself carries the InputField. Its text and placeholder are
            // inset 16 units at the sides and 4 at top and bottom.
            var image = UIFactory.CreatePanel(parent, name, new Color32(3, 12, 17, 255), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(image.rectTransform, position, new Vector2(520f, 50f));
            var input = image.gameObject.AddComponent<InputField>();
            var text = UIFactory.CreateText(image.transform, "Text", string.Empty, 19, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(16f, 4f);
            text.rectTransform.offsetMax = new Vector2(-16f, -4f);
            var placeholder = UIFactory.CreateText(image.transform, "Placeholder", name, 19, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(16f, 4f);
            placeholder.rectTransform.offsetMax = new Vector2(-16f, -4f);
            input.textComponent = text;
            input.placeholder = placeholder;
            // Names are limited to 24 characters and passwords to 72. A password field also masks
            // what is typed.
            input.characterLimit = password ? 72 : 24;
            input.lineType = InputField.LineType.SingleLine;
            if (password) input.contentType = InputField.ContentType.Password;
            return input;
        }

        /// <summary>
        /// Signed out: the form and PLAY AS GUEST. A guest keeps the form to sign into a saved
        /// account and gets SIGN OUT. A saved account gets SIGN OUT alone.
        /// </summary>
        private void RefreshView()
        {
            if (_window == null) return;
            bool signedIn = _account.IsSignedIn;
            // Example: for a guest, signedIn and IsGuest are both true, so form is true. The name
            // and password fields stay shown, PLAY AS GUEST is hidden and SIGN OUT is shown.
            bool form = !signedIn || _account.IsGuest;
            bool idle = !_account.IsBusy;
            _status.text = !signedIn ? "SIGN IN, REGISTER OR PLAY AS GUEST"
                : (_account.IsGuest ? "PLAYING AS GUEST: " : "SIGNED IN AS ") + _account.DisplayName.ToUpperInvariant();
            _username.gameObject.SetActive(form);
            _password.gameObject.SetActive(form);
            _signIn.gameObject.SetActive(form);
            _register.gameObject.SetActive(form);
            _guest.gameObject.SetActive(!signedIn);
            _signOut.gameObject.SetActive(signedIn);
            // Only the three sign-in buttons are locked while a request runs; the fields and SIGN
            // OUT stay usable.
            _signIn.interactable = _register.interactable = _guest.interactable = idle;
            // While the manager is busy, "PLEASE WAIT..." replaces its last message, and a null
            // message shows as empty.
            _message.text = idle ? _account.LastMessage ?? string.Empty : "PLEASE WAIT...";
            // The typed password is cleared once a registered account is signed in, so it does not
            // stay in the field.
            if (signedIn && !_account.IsGuest) _password.text = string.Empty;
        }
    }
}
