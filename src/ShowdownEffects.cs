using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Tints the button's Image while the pointer is over it. While disabled it leaves the colour
    /// alone, so a caller can hold a fixed colour (e.g. a selected choice).
    /// </summary>
    public sealed class ButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Image _image;
        private Selectable _selectable;
        private Color _normal = Color.white;
        private Color _hover = Color.white;
        private bool _hovered;

        public void Configure(Color normal, Color hover)
        {
            _normal = normal;
            _hover = hover;
            if (enabled) Apply();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if (enabled) Apply();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            if (enabled) Apply();
        }

        private void OnDisable()
        {
            _hovered = false;
        }

        private void Apply()
        {
            if (_image == null) _image = GetComponent<Image>();
            if (_selectable == null) _selectable = GetComponent<Selectable>();
            if (_image == null) return;
            bool interactable = _selectable == null || _selectable.IsInteractable();
            _image.color = _hovered && interactable ? _hover : _normal;
        }
    }

    /// <summary>
    /// A steady glow around a selected button. It removes its outline when destroyed.
    /// </summary>
    public sealed class ShowdownSelectionGlow : MonoBehaviour
    {
        private Outline _outline;

        private void Awake()
        {
            _outline = gameObject.AddComponent<Outline>();
            _outline.effectColor = new Color(UIFactory.Accent.r, UIFactory.Accent.g, UIFactory.Accent.b, 0.9f);
            _outline.effectDistance = new Vector2(3f, -3f);
            _outline.useGraphicAlpha = false;
        }

        private void OnDestroy()
        {
            if (_outline != null) Destroy(_outline);
        }
    }

    /// <summary>
    /// Hover and press feedback for an invisible hotspot over artwork: tints its own Image and
    /// scales and offsets its rect, and the linked artwork's rect with it. Nothing happens while
    /// the Button is not interactable.
    /// </summary>
    public sealed class ShowdownArtworkHotspotFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private Color _idle = new Color(1f, 1f, 1f, 0f);
        private Color _hoverColor = new Color(1f, 1f, 1f, 0f);
        private Color _pressedColor = new Color(1f, 1f, 1f, 0f);
        private float _hoverScale = 1f;
        private float _pressedScale = 1f;
        private Vector2 _pressedOffset;
        private Image _linked;
        private bool _hovered;
        private bool _pressed;
        // The offset now added to each rect, removed again on release, so layout positions stay.
        private Vector2 _appliedOffset;
        private Vector2 _linkedAppliedOffset;

        public void Configure(Color idle, Color hover, Color pressed, float hoverScale, float pressedScale, Vector2 pressedOffset)
        {
            _idle = idle;
            _hoverColor = hover;
            _pressedColor = pressed;
            _hoverScale = hoverScale;
            _pressedScale = pressedScale;
            _pressedOffset = pressedOffset;
            Apply();
        }

        public void ConfigureLinkedVisual(Image linked)
        {
            _linked = linked;
            _linkedAppliedOffset = Vector2.zero;
            Apply();
        }

        public void OnPointerEnter(PointerEventData eventData) { _hovered = true; Apply(); }
        public void OnPointerExit(PointerEventData eventData) { _hovered = false; _pressed = false; Apply(); }
        public void OnPointerDown(PointerEventData eventData) { _pressed = true; Apply(); }
        public void OnPointerUp(PointerEventData eventData) { _pressed = false; Apply(); }

        private void OnDisable()
        {
            _hovered = false;
            _pressed = false;
            Apply();
        }

        private void Apply()
        {
            Selectable selectable = GetComponent<Selectable>();
            bool active = selectable == null || selectable.IsInteractable();
            bool pressed = active && _pressed;
            bool hovered = active && _hovered;
            float scale = pressed ? _pressedScale : hovered ? _hoverScale : 1f;
            Vector2 offset = pressed ? _pressedOffset : Vector2.zero;

            Image image = GetComponent<Image>();
            if (image != null) image.color = pressed ? _pressedColor : hovered ? _hoverColor : _idle;
            RectTransform rect = transform as RectTransform;
            if (rect != null)
            {
                rect.localScale = Vector3.one * scale;
                rect.anchoredPosition += offset - _appliedOffset;
                _appliedOffset = offset;
            }

            if (_linked != null)
            {
                RectTransform linkedRect = _linked.rectTransform;
                linkedRect.localScale = Vector3.one * scale;
                linkedRect.anchoredPosition += offset - _linkedAppliedOffset;
                _linkedAppliedOffset = offset;
            }
        }
    }

    /// <summary>
    /// Hover and press feedback for sprite-only buttons whose transition is None: they grow a
    /// little under the pointer and shrink while pressed.
    /// </summary>
    public sealed class ShowdownArtworkButtonHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private bool _hovered;
        private bool _pressed;

        public void OnPointerEnter(PointerEventData eventData) { _hovered = true; Apply(); }
        public void OnPointerExit(PointerEventData eventData) { _hovered = false; _pressed = false; Apply(); }
        public void OnPointerDown(PointerEventData eventData) { _pressed = true; Apply(); }
        public void OnPointerUp(PointerEventData eventData) { _pressed = false; Apply(); }

        private void OnDisable()
        {
            _hovered = false;
            _pressed = false;
            Apply();
        }

        private void Apply()
        {
            Selectable selectable = GetComponent<Selectable>();
            bool active = selectable == null || selectable.IsInteractable();
            float scale = !active ? 1f : _pressed ? 0.95f : _hovered ? 1.06f : 1f;
            transform.localScale = Vector3.one * scale;
        }
    }

    /// <summary>
    /// A gold frame around a card view marking the selected teammate card. Calling it again with
    /// the same value changes nothing.
    /// </summary>
    public sealed class ShowdownTeamCardHighlight : MonoBehaviour
    {
        private Image _frame;

        public void SetHighlighted(bool selected)
        {
            if (_frame == null)
            {
                if (!selected) return;
                _frame = UIFactory.CreatePanel(transform, "Team Card Highlight", UIFactory.Gold, Vector2.zero, Vector2.one, new Vector2(-7f, -7f), new Vector2(7f, 7f));
                _frame.raycastTarget = false;
                // First child: drawn over the card's background but under its art and text.
                _frame.transform.SetSiblingIndex(0);
            }

            if (_frame.gameObject.activeSelf != selected) _frame.gameObject.SetActive(selected);
        }
    }

    /// <summary>
    /// On the root canvas. On the touch layout it moves the canvas content into one layer fitted
    /// to the screen's safe area, and a two-finger pinch zooms that layer (pointer actions are
    /// suppressed meanwhile). On desktop it does nothing.
    /// </summary>
    public sealed class ShowdownSafeCanvas : MonoBehaviour
    {
        private const float MaxZoom = 2.5f;

        private RectTransform _content;
        private Rect _appliedSafeArea;
        private float _zoom = 1f;
        private float _pinchStartDistance;
        private float _pinchStartZoom = 1f;

        public RectTransform Content => _content;

        public void ResetZoom()
        {
            _zoom = 1f;
            if (_content != null) _content.localScale = Vector3.one;
        }

        private void LateUpdate()
        {
            if (!ShowdownMobileLayout.Enabled) return;
            if (_content == null)
            {
                _content = UIFactory.CreateRect(transform, "Safe Content", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                _content.SetSiblingIndex(0);
            }

            // Whatever was added to the canvas since the last frame joins the content on top.
            while (transform.childCount > 1)
            {
                Transform child = transform.GetChild(1);
                child.SetParent(_content, false);
            }

            ApplySafeArea();
            HandlePinch();
        }

        private void ApplySafeArea()
        {
            Rect safeArea = Screen.safeArea;
            if (safeArea == _appliedSafeArea || Screen.width <= 0 || Screen.height <= 0) return;
            _appliedSafeArea = safeArea;
            _content.anchorMin = new Vector2(safeArea.xMin / Screen.width, safeArea.yMin / Screen.height);
            _content.anchorMax = new Vector2(safeArea.xMax / Screen.width, safeArea.yMax / Screen.height);
            _content.offsetMin = Vector2.zero;
            _content.offsetMax = Vector2.zero;
        }

        private void HandlePinch()
        {
            if (Input.touchCount >= 2)
            {
                float distance = (Input.GetTouch(0).position - Input.GetTouch(1).position).magnitude;
                if (!ShowdownMobileLayout.SuppressPointerActions)
                {
                    ShowdownMobileLayout.SuppressPointerActions = true;
                    _pinchStartDistance = distance;
                    _pinchStartZoom = _zoom;
                }
                else if (_pinchStartDistance > 1f)
                {
                    _zoom = Mathf.Clamp(_pinchStartZoom * distance / _pinchStartDistance, 1f, MaxZoom);
                    _content.localScale = Vector3.one * _zoom;
                }
            }
            else if (Input.touchCount == 0)
            {
                // Suppression lasts until every finger is up, so the last one does not click.
                ShowdownMobileLayout.SuppressPointerActions = false;
            }
        }

        private void OnDestroy()
        {
            ShowdownMobileLayout.SuppressPointerActions = false;
        }
    }
}
