// Stand-in of Unity's legacy InputField for running the game's scripts outside Unity. Text arrives through
// ScreenDriver.Type; the label (textComponent) shows the text, masked for passwords, and the placeholder is
// enabled only while the text is empty.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Password = 7,
            Pin = 8
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineNewline = 2
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;
        private Text _textComponent;
        private Graphic _placeholder;
        private ContentType _contentType = ContentType.Standard;
        private int _characterLimit;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public bool customCaretColor { get; set; }

        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);

        public int caretWidth { get; set; } = 1;

        public LineType lineType { get; set; } = LineType.SingleLine;

        /// <summary>Cut to the character limit, without line breaks in a single-line field; onValueChanged
        /// runs when it changes.</summary>
        public string text
        {
            get => _text;
            set
            {
                string input = value ?? string.Empty;
                // Pin content accepts any character here. In Unity, the Pin content type turns on
                // integer validation, so only digits are kept.
                if (lineType == LineType.SingleLine)
                    input = input.Replace("\r", string.Empty).Replace("\n", string.Empty);
                if (_characterLimit > 0 && input.Length > _characterLimit)
                    input = input.Substring(0, _characterLimit);
                if (input == _text)
                    return;
                _text = input;
                UpdateLabel();
                onValueChanged.Invoke(_text);
            }
        }

        public Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                UpdateLabel();
            }
        }

        public ContentType contentType
        {
            get => _contentType;
            set
            {
                _contentType = value;
                UpdateLabel();
            }
        }

        public int characterLimit
        {
            get => _characterLimit;
            set
            {
                _characterLimit = Math.Max(0, value);
                text = _text;
            }
        }

        internal bool IsMasked => _contentType == ContentType.Password || _contentType == ContentType.Pin;

        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            if (_textComponent != null)
                _textComponent.text = IsMasked ? new string('*', _text.Length) : _text;
            if (_placeholder != null)
                _placeholder.enabled = _text.Length == 0;
        }
    }
}
