// Stand-in of Unity's selectable UI controls (Selectable, ColorBlock, Navigation, Button, Toggle, Slider,
// Scrollbar) for running the game's scripts outside Unity. Clicks come from ScreenDriver; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.961f, 0.961f, 0.961f, 1f),
            pressedColor = new Color(0.784f, 0.784f, 0.784f, 1f),
            selectedColor = new Color(0.961f, 0.961f, 0.961f, 1f),
            disabledColor = new Color(0.784f, 0.784f, 0.784f, 0.502f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1
        }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Graphic targetGraphic { get; set; }

        public bool interactable { get; set; } = true;

        protected override void Awake()
        {
            base.Awake();
            if (targetGraphic == null)
                targetGraphic = GetComponent<Graphic>();
        }

        /// <summary>Interactable, and no enabled CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            // The walk goes through every parent and ignores CanvasGroup.ignoreParentGroups. Unity
            // stops taking parent groups into account at a group that sets that flag.
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>ScreenDriver.Click runs onClick when the button is usable.</summary>
    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>ScreenDriver.Click flips it; onValueChanged runs on a change.</summary>
    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                    return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _minValue;
        private float _maxValue = 1f;
        private float _value;
        private bool _wholeNumbers;

        public RectTransform fillRect { get; set; }

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; } = Direction.LeftToRight;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                Set(_value, true);
            }
        }

        public bool wholeNumbers
        {
            get => _wholeNumbers;
            set
            {
                _wholeNumbers = value;
                Set(_value, true);
            }
        }

        public virtual float value
        {
            get => _value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        /// <summary>Clamps (and rounds for whole numbers); notifies only on a change.</summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            // A range with min above max is reordered before clamping. Unity's Slider clamps to
            // minValue first and then to maxValue as given, so with min 5 and max 1 an input of 3
            // becomes 5 there, but stays 3 here.
            float clamped = Mathf.Clamp(input, Mathf.Min(_minValue, _maxValue), Mathf.Max(_minValue, _maxValue));
            if (_wholeNumbers)
                clamped = (float)Math.Round(clamped);
            if (_value == clamped)
                return;
            _value = clamped;
            if (sendCallback)
                onValueChanged.Invoke(clamped);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            BottomToTop = 2
        }

        private float _value;
        private float _size = 0.2f;

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; } = Direction.LeftToRight;

        public float value
        {
            get => _value;
            set => _value = Mathf.Clamp01(value);
        }

        public float size
        {
            get => _size;
            set => _size = Mathf.Clamp01(value);
        }
    }
}
