/*
 * A self-building Unity UI card widget that shows one of three looks: a face, a back, or a faded
 * "EMPTY" placeholder. Faces use art from ShowdownVisuals when it exists and otherwise show text
 * rank and suit; backs fall back to a text label in the same way. Update eases the scale toward a
 * base value times a hover or inspect factor, while SetBaseScale, AnimateIfVisualChanged,
 * DestroyDragGhost and OnDisable snap it. A drag spawns a copy that follows the pointer, and the
 * drop is accepted either by drop targets or by distance and direction, after which the configured
 * callback runs. The _dragging flag clears one frame after a drag ends, so the click listener
 * ignores that release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Reusable card view with graceful front/back sprite fallback.
    /// It falls back to text rank/suit when no front art exists.
    /// </summary>
    public sealed class CardView : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler,
        IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// PlayerPrefs key whose int is nonzero when inspect mode is on for every card; it is
        /// written only by ToggleGlobalInspect.
        /// </summary>
        private const string InspectModeKey = "Showdown31.CardInspectMode";

        /// <summary>
        /// Records which Show method ran last, so OnBeginDrag can give the drag copy the same look.
        /// </summary>
        private enum VisualMode
        {
            Empty,
            Front,
            Back
        }

        private Image _background;
        private Image _inner;
        private Text _rank;
        private Text _suit;
        private Text _centreSuit;
        private Text _backLabel;
        private Button _button;

        /// <summary>
        /// _card and _backKey hold what was last shown; OnBeginDrag reads them to build the drag
        /// copy.
        /// </summary>
        private Card _card;
        private VisualMode _mode = VisualMode.Empty;
        private string _backKey;
        /// <summary>
        /// Callback set by ConfigureDrag; OnBeginDrag only starts a drag while it is non-null.
        /// </summary>
        private Action _dragCompleted;
        /// <summary>
        /// Either a unit vector or zero; zero means a drag in any direction is accepted.
        /// </summary>
        private Vector2 _requiredDragDirection;
        /// <summary>
        /// When non-null, the drop-target hit test replaces the distance and direction test in
        /// OnEndDrag.
        /// </summary>
        private RectTransform[] _dropTargets;
        /// <summary>
        /// World offset from the press point to the card's position, so the copy keeps the spot
        /// where it was grabbed.
        /// </summary>
        private Vector3 _dragPointerOffset;
        /// <summary>
        /// Callback captured when the drag begins; OnEndDrag invokes this one, but only while
        /// _dragCompleted is also still set.
        /// </summary>
        private Action _activeDragAction;
        private float _minimumDragDistance;
        /// <summary>
        /// Screen position of the original press; the drag distance and direction are measured from
        /// here.
        /// </summary>
        private Vector2 _dragStartScreen;
        private CardView _dragGhost;
        private Canvas _canvas;
        /// <summary>
        /// Stays true for one frame after OnEndDrag, so the button listener can ignore the release.
        /// </summary>
        private bool _dragging;
        private bool _hovered;
        private bool _hoverZoomEnabled;
        private bool _inspectable;
        private float _baseScale = 1.0f;
        private float _hoverScale = 1.1f;
        private float _inspectScale = 1.58f;
        /// <summary>
        /// Key of the last shown visual; showing the same key again skips the scale snap in
        /// AnimateIfVisualChanged.
        /// </summary>
        private string _lastVisualSignature = string.Empty;

        /// <summary>
        /// Reads PlayerPrefs on every access; a missing key counts as 0, which means off.
        /// </summary>
        public static bool GlobalInspectEnabled => PlayerPrefs.GetInt(InspectModeKey, 0) != 0;

        public Card Card => _card;
        public RectTransform RectTransform => (RectTransform)transform;

        /// <summary>
        /// Adds every component up front and pins both min and preferred layout size to size, so
        /// layout groups neither stretch nor shrink the card. Show methods rely on the children
        /// that Build creates, and a new card starts out showing the selected back.
        /// </summary>
        public static CardView Create(Transform parent, Vector2 size, string name = "Card")
        {
            GameObject card = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement), typeof(CardView));
            RectTransform rect = card.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;

            LayoutElement layout = card.GetComponent<LayoutElement>();
            layout.preferredWidth = size.x;
            layout.preferredHeight = size.y;
            layout.minWidth = size.x;
            layout.minHeight = size.y;

            CardView view = card.GetComponent<CardView>();
            view.Build();
            return view;
        }

        /// <summary>
        /// Creates the art image inset 5 px from each edge plus four text children. The fixed
        /// offsets stack the rank above the suit in the top-left corner. All children are built
        /// before ShowBack runs, because ShowBack writes to each of them.
        /// </summary>
        private void Build()
        {
            _background = GetComponent<Image>();
            _background.sprite = UIFactory.RoundedSprite;
            _background.type = Image.Type.Sliced;
            _button = GetComponent<Button>();
            _button.transition = Selectable.Transition.ColorTint;

            _inner = UIFactory.CreateFlatImage(transform, "Card Art", new Color32(250, 248, 241, 255), Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5));
            _inner.raycastTarget = false;
            _inner.preserveAspect = true;
            _rank = UIFactory.CreateText(transform, "Rank", string.Empty, 34, Color.black, TextAnchor.UpperLeft, FontStyle.Bold);
            _rank.rectTransform.offsetMin = new Vector2(17, 0);
            _rank.rectTransform.offsetMax = new Vector2(-10, -12);
            _suit = UIFactory.CreateText(transform, "Suit", string.Empty, 29, Color.black, TextAnchor.UpperLeft, FontStyle.Bold);
            _suit.rectTransform.offsetMin = new Vector2(17, 0);
            _suit.rectTransform.offsetMax = new Vector2(-10, -51);
            _centreSuit = UIFactory.CreateText(transform, "Centre Suit", string.Empty, 70, Color.black, TextAnchor.MiddleCenter, FontStyle.Bold);
            _centreSuit.rectTransform.offsetMin = new Vector2(5, 5);
            _centreSuit.rectTransform.offsetMax = new Vector2(-5, -5);
            _backLabel = UIFactory.CreateText(transform, "Back Label", "31\nSHOWDOWN", 24, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            _backLabel.rectTransform.offsetMin = new Vector2(10, 10);
            _backLabel.rectTransform.offsetMax = new Vector2(-10, -10);
            ShowBack();
        }

        /// <summary>
        /// Text is red for Hearts and Diamonds and dark for the other suits. If TryGetCardFront
        /// succeeds but returns a null sprite, the face falls back to the text layout. For example,
        /// a suit with value 2 and a rank with value 12 give the signature "FRONT:2:12".
        /// </summary>
        public void ShowCard(Card card, bool interactable = false, Action<Card> clicked = null)
        {
            _mode = VisualMode.Front;
            _card = card;
            _backKey = null;
            bool red = card.Suit == CardSuit.Hearts || card.Suit == CardSuit.Diamonds;
            Color textColor = red ? new Color32(211, 45, 69, 255) : new Color32(25, 31, 42, 255);

            bool canUseArt = ShowdownVisuals.TryGetCardFront(card, out Sprite art) && art != null;
            _background.color = canUseArt
                ? new Color32(32, 43, 56, 255)
                : (red ? new Color32(224, 91, 105, 255) : new Color32(49, 61, 78, 255));
            _inner.color = Color.white;
            _inner.sprite = canUseArt ? art : null;
            _inner.type = Image.Type.Simple;
            _inner.preserveAspect = true;
            _rank.text = RankText(card.Rank);
            _suit.text = SuitText(card.Suit);
            _centreSuit.text = SuitText(card.Suit);
            _rank.color = textColor;
            _suit.color = textColor;
            // Same hue as the corner text at 18% alpha, so the large centre suit reads as a
            // watermark.
            _centreSuit.color = new Color(textColor.r, textColor.g, textColor.b, 0.18f);
            _rank.gameObject.SetActive(!canUseArt);
            _suit.gameObject.SetActive(!canUseArt);
            _centreSuit.gameObject.SetActive(!canUseArt);
            _backLabel.gameObject.SetActive(false);
            // The wrapper reads _card when the click happens, so the callback gets the card shown
            // at that moment.
            SetClickAction(interactable, clicked == null ? (Action)null : () => clicked?.Invoke(_card));
            AnimateIfVisualChanged("FRONT:" + (int)card.Suit + ":" + (int)card.Rank);
        }

        /// <summary>
        /// A null or whitespace key uses the currently selected back. _card is left unchanged, so
        /// the Card property still returns the last face card shown. The text label appears only
        /// when GetCardBack returns no sprite.
        /// </summary>
        public void ShowBack(string cardBackKey = null, bool interactable = false, Action clicked = null)
        {
            _mode = VisualMode.Back;
            _backKey = string.IsNullOrWhiteSpace(cardBackKey)
                ? ShowdownVisuals.SelectedCardBackKey
                : cardBackKey;
            Sprite art = ShowdownVisuals.GetCardBack(_backKey);
            _background.color = art != null ? new Color32(28, 42, 57, 255) : new Color32(31, 55, 82, 255);
            _inner.color = art != null ? Color.white : (Color)new Color32(19, 112, 89, 255);
            _inner.sprite = art;
            _inner.type = Image.Type.Simple;
            _inner.preserveAspect = true;
            _rank.gameObject.SetActive(false);
            _suit.gameObject.SetActive(false);
            _centreSuit.gameObject.SetActive(false);
            _backLabel.gameObject.SetActive(art == null);
            _backLabel.text = "31\nSHOWDOWN";
            _backLabel.color = Color.white;
            SetClickAction(interactable, clicked);
            AnimateIfVisualChanged("BACK:" + _backKey);
        }

        /// <summary>
        /// Sets the signature directly instead of calling AnimateIfVisualChanged, so the scale is
        /// not snapped. ClearDrag makes an empty slot impossible to drag, and _card and _backKey
        /// keep their previous values.
        /// </summary>
        public void ShowEmpty()
        {
            _mode = VisualMode.Empty;
            _background.color = new Color(1f, 1f, 1f, 0.08f);
            _inner.color = new Color(1f, 1f, 1f, 0.02f);
            _inner.sprite = null;
            _rank.gameObject.SetActive(false);
            _suit.gameObject.SetActive(false);
            _centreSuit.gameObject.SetActive(false);
            _backLabel.gameObject.SetActive(true);
            _backLabel.text = "EMPTY";
            _backLabel.color = UIFactory.Muted;
            SetClickAction(false, null);
            ClearDrag();
            _lastVisualSignature = "EMPTY";
        }


        /// <summary>
        /// ShowBack never resets the label font size, so the 15 set here stays for later ShowBack
        /// and ShowEmpty calls on this card.
        /// </summary>
        public void SetMiniBackVisual(string cardBackKey = null)
        {
            ShowBack(cardBackKey, false);
            _backLabel.fontSize = 15;
        }

        /// <summary>
        /// Flips the stored flag and saves it at once, then returns the new state. Cards pick the
        /// change up on their next Update, because GlobalInspectEnabled is read every time.
        /// </summary>
        public static bool ToggleGlobalInspect()
        {
            bool enabled = !GlobalInspectEnabled;
            PlayerPrefs.SetInt(InspectModeKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            return enabled;
        }

        public void SetBaseScale(float scale)
        {
            // Values outside the range are clamped; for example, 2.5 becomes 1.8 and 0.3 becomes
            // 0.6.
            _baseScale = Mathf.Clamp(scale, 0.6f, 1.8f);
            // While the card is dragged, hovered or inspected, the scale is not snapped; Update
            // eases it toward the new base instead. Where Update does no easing (the mobile layout,
            // or neither hover zoom nor inspect), it is snapped.
            if (!_dragging && !ShouldPreserveInspectionScale())
                transform.localScale = Vector3.one * _baseScale;
        }

        /// <summary>
        /// Follows the same tests as Update: hover always counts. Pointer containment counts only
        /// for inspectable cards while global inspect is on or Alt is held. The camera is null for
        /// overlay canvases, as RectTransformUtility expects in that mode.
        /// </summary>
        private bool ShouldPreserveInspectionScale()
        {
            if (ShowdownMobileLayout.Enabled || (!_hoverZoomEnabled && !_inspectable))
                return false;
            if (_hovered)
                return true;
            if (!_inspectable)
                return false;
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!GlobalInspectEnabled && !altHeld)
                return false;
            Canvas canvas = GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(RectTransform, Input.mousePosition, camera);
        }

        /// <summary>
        /// The zoom factor is kept between 1 and 1.3.
        /// </summary>
        public void SetHoverZoom(bool enabled, float scale = 1.10f)
        {
            _hoverZoomEnabled = enabled;
            _hoverScale = Mathf.Clamp(scale, 1f, 1.30f);
        }

        /// <summary>
        /// The inspect factor is kept between 1.2 and 2.1 and overrides the hover factor in Update.
        /// </summary>
        public void SetInspectable(bool enabled, float scale = 1.58f)
        {
            _inspectable = enabled;
            _inspectScale = Mathf.Clamp(scale, 1.2f, 2.1f);
        }

        /// <summary>
        /// _hovered drives the zoom in Update; OnBeginDrag and OnDisable also clear it.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if ((_hoverZoomEnabled || _inspectable))
            {
                // Raise above neighbouring cards without moving stable layout
                // groups.
                if (transform.parent == null || transform.parent.GetComponent<LayoutGroup>() == null)
                    transform.SetAsLastSibling();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
        }

        private void Update()
        {
            // A drag cancelled here keeps _dragging set until OnEndDrag or OnDisable clears it.
            if (_dragging && ShowdownMobileLayout.SuppressPointerActions)
                CancelDrag();

            // The mobile layout uses fixed cards; skip the continuous scale
            // animation there.
            if (ShowdownMobileLayout.Enabled)
                return;

            if (!_hoverZoomEnabled && !_inspectable)
                return;
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool useInspect = _inspectable && (GlobalInspectEnabled || altHeld);
            bool inspecting = _hovered;
            if (useInspect)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;
                inspecting |= RectTransformUtility.RectangleContainsScreenPoint(RectTransform, Input.mousePosition, camera);
            }
            float targetScale = _baseScale;
            if (inspecting)
            {
                // Inspect takes priority over hover. Example: with base 1.0 and inspect 1.58 the
                // target is 1.58; with hover only, 1.0 × 1.1 gives 1.1. A hovered card with
                // neither factor active gets 1.
                float factor = useInspect ? _inspectScale : (_hoverZoomEnabled ? _hoverScale : 1f);
                targetScale = _baseScale * factor;
            }
            // The blend 1 − e^(−18·dt) does not depend on frame rate. At 60 fps it closes about
            // 26% of the remaining gap each frame, and unscaled time keeps it moving while the
            // game is paused.
            transform.localScale = Vector3.Lerp(
                transform.localScale,
                Vector3.one * targetScale,
                1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
        }

        /// <summary>
        /// Removes all listeners first, so repeated Show calls never stack handlers. The listener
        /// ignores clicks while dragging, including the frame after a drop, and while pointer
        /// actions are suppressed. Otherwise it plays the click sound before calling the handler.
        /// </summary>
        public void SetClickAction(bool interactable, Action clicked)
        {
            _button.interactable = interactable;
            _button.onClick.RemoveAllListeners();
            if (interactable && clicked != null)
            {
                _button.onClick.AddListener(() =>
                {
                    if (_dragging || ShowdownMobileLayout.SuppressPointerActions)
                        return;
                    ShowdownAudioManager.Instance?.PlayClick();
                    clicked();
                });
            }
        }

        public void ConfigureDrag(Action completed, Vector2 requiredDirection, float minimumDistance = 70f)
        {
            _dropTargets = null;
            _dragCompleted = completed;
            // A direction with sqrMagnitude 0.01 or less counts as no direction. The minimum
            // distance is raised to at least 20 px, so a value of 5 becomes 20.
            _requiredDragDirection = requiredDirection.sqrMagnitude > 0.01f ? requiredDirection.normalized : Vector2.zero;
            _minimumDragDistance = Mathf.Max(20f, minimumDistance);
        }

        /// <summary>
        /// ConfigureDrag must run first because it sets _dropTargets to null. The 20 px minimum
        /// passed here is not used, since drop targets replace the distance test.
        /// </summary>
        public void ConfigureDropTargets(Action completed, params RectTransform[] targets)
        {
            ConfigureDrag(completed, Vector2.zero, 20f);
            _dropTargets = targets;
        }

        /// <summary>
        /// With _dragCompleted null, OnBeginDrag ignores new drags. A drag already in progress is
        /// then rejected in OnEndDrag, because acceptance requires _dragCompleted.
        /// </summary>
        public void ClearDrag()
        {
            _dropTargets = null;
            _dragCompleted = null;
            _requiredDragDirection = Vector2.zero;
            _minimumDragDistance = 0f;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Drags start only on a configured, interactable card while pointer actions are
            // allowed, and only when a parent Canvas exists.
            if (_dragCompleted == null || !_button.IsInteractable() || ShowdownMobileLayout.SuppressPointerActions)
                return;

            _canvas = GetComponentInParent<Canvas>();
            if (_canvas == null) return;

            _dragging = true;
            _hovered = false;
            _activeDragAction = _dragCompleted;
            _dragStartScreen = eventData.pressPosition;
            // Route the detached token through the real portrait content layer
            // rather than the full-screen Canvas root. Mobile layout fitting can
            // reshape the authored design frame; a token left directly under the
            // Canvas keeps stale pre-fit coordinates and can materialise half a
            // screen away from the pointer.
            _dragGhost = Create(ShowdownMobileLayout.ContentParent(_canvas), RectTransform.rect.size, "Dragged Card");
            CardMotionAnimator.RegisterTransient(_dragGhost.gameObject);
            // The copy gets the same look as the card; ClearDrag and the disabled Button below
            // stop it from being dragged or clicked itself.
            switch (_mode)
            {
                case VisualMode.Front:
                    _dragGhost.ShowCard(_card, false);
                    break;
                case VisualMode.Back:
                    _dragGhost.ShowBack(_backKey, false);
                    break;
                default:
                    _dragGhost.ShowEmpty();
                    break;
            }
            _dragGhost.ClearDrag();
            _dragGhost.GetComponent<Button>().enabled = false;
            _dragGhost.transform.SetAsLastSibling();
            // Matches the copy's world size to the card. For example, a card lossy scale of 1.2
            // under a parent at 0.8 gives a local scale of 1.5.
            Vector3 parentScale = _dragGhost.transform.parent.lossyScale;
            _dragGhost.transform.localScale = new Vector3(
                transform.lossyScale.x / parentScale.x,
                transform.lossyScale.y / parentScale.y,
                1f);

            _dragPointerOffset = transform.position - PointerWorld(eventData.pressPosition, eventData.pressEventCamera);
            // With raycasts off, the copy does not block the EventSystem raycast in IsValidDrop,
            // so that raycast sees whatever lies under the pointer.
            CanvasGroup group = _dragGhost.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.alpha = 0.94f;
            // Places the copy at the pointer straight away instead of waiting for the first drag
            // event.
            OnDrag(eventData);
        }

        /// <summary>
        /// Projects a screen point onto the plane of the root canvas; PointerWorld needs _canvas,
        /// which OnBeginDrag sets.
        /// </summary>
        private Vector3 PointerWorld(Vector2 position, Camera camera)
        {
            RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)_canvas.transform, position, camera, out Vector3 world);
            return world;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Cancelling removes the copy and the captured callback; OnEndDrag still runs
            // afterwards but has nothing to invoke.
            if (ShowdownMobileLayout.SuppressPointerActions)
            {
                CancelDrag();
                return;
            }
            if (_dragGhost != null)
                _dragGhost.transform.position = PointerWorld(eventData.position, eventData.pressEventCamera) + _dragPointerOffset;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging)
                return;

            Vector2 delta = eventData.position - _dragStartScreen;
            bool accepted = !ShowdownMobileLayout.SuppressPointerActions
                && _button.IsInteractable()
                && _dragCompleted != null;

            if (_dropTargets != null)
            {
                accepted &= IsValidDrop(eventData);
            }
            else
            {
                // Example with direction (0,1) and delta (30,80): the length is about 85.4, which
                // passes the 70 px minimum. The unit delta (0.35,0.94) gives a dot product of
                // 0.94, which passes 0.42, so the drag is accepted. A dot product of 0.42 allows
                // about 65° of deviation.
                accepted &= delta.magnitude >= _minimumDragDistance
                    && (_requiredDragDirection == Vector2.zero
                        || (delta.sqrMagnitude > 0.01f && Vector2.Dot(delta.normalized, _requiredDragDirection) >= 0.42f));
            }

            // The callback is captured before cleanup clears _activeDragAction.
            Action callback = accepted ? _activeDragAction : null;
            DestroyDragGhost();
            _activeDragAction = null;

            // Marking the event ineligible stops the Button from treating this release as a click;
            // the delayed flag reset covers the same frame.
            eventData.eligibleForClick = false;
            StartCoroutine(ReleaseDragFlag());

            // The callback runs after all cleanup, so it can call Show methods or rebuild this
            // card.
            if (callback != null)
            {
                ShowdownAudioManager.Instance?.PlayClick();
                callback();
            }
        }


        /// <summary>
        /// Checks targets in order. For each active target that contains the pointer, it raycasts
        /// and accepts only if the topmost hit is that target or one of its children. An empty
        /// raycast returns false at once without checking the remaining targets, and an empty array
        /// also yields false.
        /// </summary>
        private bool IsValidDrop(PointerEventData data)
        {
            foreach (RectTransform target in _dropTargets)
            {
                if (target == null || !target.gameObject.activeInHierarchy)
                    continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(target, data.position, data.pressEventCamera))
                    continue;

                List<RaycastResult> results = new List<RaycastResult>();
                EventSystem.current.RaycastAll(data, results);
                if (results.Count == 0)
                    return false;
                Transform hit = results[0].gameObject.transform;
                if (hit == target || hit.IsChildOf(target))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// _dragging is left set here; OnEndDrag or OnDisable clears it.
        /// </summary>
        public void CancelDrag()
        {
            DestroyDragGhost();
            _activeDragAction = null;
        }

        private void DestroyDragGhost()
        {
            // The copy is unregistered from CardMotionAnimator before it is destroyed, matching
            // the registration in OnBeginDrag.
            if (_dragGhost != null)
            {
                CardMotionAnimator.UnregisterTransient(_dragGhost.gameObject);
                Destroy(_dragGhost.gameObject);
                _dragGhost = null;
            }
            // Defensive repair: if the table/card hierarchy was rebuilt while a
            // drag was in progress, the original card can still be alive at the
            // pointer while its temporary ghost is gone. Restore the real card's
            // resting scale deterministically when the drag is cancelled,
            // dropped, disabled, or rebuilt.
            transform.localScale = Vector3.one * _baseScale;
        }

        /// <summary>
        /// Waits one frame before clearing the flag, so click handling on the release frame still
        /// sees a drag in progress.
        /// </summary>
        private IEnumerator ReleaseDragFlag()
        {
            yield return null;
            _dragging = false;
        }

        /// <summary>
        /// Compares signatures ordinally and treats null as empty. Only a change snaps the scale to
        /// the base value, and even then not while the card is hovered or being dragged.
        /// </summary>
        private void AnimateIfVisualChanged(string signature)
        {
            string safeSignature = signature ?? string.Empty;
            if (string.Equals(_lastVisualSignature, safeSignature, StringComparison.Ordinal))
                return;
            _lastVisualSignature = safeSignature;

            if (!_hovered && !_dragging)
                transform.localScale = Vector3.one * _baseScale;
        }

        private void OnDisable()
        {
            // Repair scale in case this card is rebuilt or hidden while hovered.
            StopAllCoroutines();
            transform.localScale = Vector3.one * _baseScale;
            _dragging = false;
            _activeDragAction = null;
            _hovered = false;
            if (_dragGhost != null)
            {
                CardMotionAnimator.UnregisterTransient(_dragGhost.gameObject);
                Destroy(_dragGhost.gameObject);
                _dragGhost = null;
            }
        }

        /// <summary>
        /// Face ranks map to letters; any other rank is shown as its enum integer value.
        /// </summary>
        private static string RankText(CardRank rank)
        {
            switch (rank)
            {
                case CardRank.Ace: return "A";
                case CardRank.Jack: return "J";
                case CardRank.Queen: return "Q";
                case CardRank.King: return "K";
                default: return ((int)rank).ToString();
            }
        }

        /// <summary>
        /// Suits outside the four known ones display "?".
        /// </summary>
        private static string SuitText(CardSuit suit)
        {
            switch (suit)
            {
                case CardSuit.Clubs: return "♣";
                case CardSuit.Diamonds: return "♦";
                case CardSuit.Hearts: return "♥";
                case CardSuit.Spades: return "♠";
                default: return "?";
            }
        }
    }
}
