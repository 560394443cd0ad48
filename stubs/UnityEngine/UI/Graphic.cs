// Stand-in of Unity's UI graphics (Graphic, Image, Text) for running the game's scripts outside
// Unity. Nothing is drawn: the components keep what the scripts set and read.
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Here GetComponentInParent is asked on every read, with no check that the Canvas is
        /// enabled. Unity's Graphic.canvas caches the nearest Canvas that is active and enabled.
        /// </summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        private static readonly Regex RichTag = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public bool supportRichText { get; set; } = true;

        public float lineSpacing { get; set; } = 1f;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;

        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;

        /// <summary>The text as shown: rich-text tags removed when rich text is on.</summary>
        internal static string VisibleText(Text text)
        {
            if (text == null || string.IsNullOrEmpty(text.text))
                return string.Empty;
            return text.supportRichText ? StripTags(text.text) : text.text;
        }

        internal static string StripTags(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : RichTag.Replace(value, string.Empty);
        }
    }
}
