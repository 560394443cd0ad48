/*
 * Creates the game's whole uGUI in code: an overlay canvas scaled from 1920×1080, an event system,
 * and layered builders for rects, images, panels, texts and buttons. CreatePanel and
 * CreateSpriteImage go through CreateFlatImage, which goes through CreateRect. CreateButton adds a
 * label through CreateText and a hover effect. Shape and gradient sprites are drawn pixel by pixel
 * and, like the OS font, kept in static fields. The static colours form the shared palette, and
 * every button click plays ShowdownAudioManager's click before running the caller's action.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Builds the runtime uGUI. Every Create* call parents the new object under its parent, and the
    /// shared sprites and font are made on first use, so no asset is needed.
    /// </summary>
    public static class UIFactory
    {
        /// <summary>
        /// Shared palette. Panel has alpha 244, so panels are slightly see-through.
        /// </summary>
        public static readonly Color Accent = new Color32(67, 224, 164, 255);
        public static readonly Color Gold = new Color32(255, 193, 67, 255);
        public static readonly Color Muted = new Color32(142, 164, 185, 255);
        public static readonly Color Danger = new Color32(239, 76, 92, 255);
        public static readonly Color Panel = new Color32(17, 25, 35, 244);
        public static readonly Color PanelSoft = new Color32(41, 55, 72, 255);

        // The OS fonts are tried in order; together they cover the suits, arrows and symbols
        // the UI prints.
        private static readonly string[] FontNames = { "Segoe UI", "Segoe UI Symbol", "Arial Unicode MS", "DejaVu Sans", "Noto Sans", "Noto Sans Symbols", "Arial" };

        /// <summary>
        /// These caches are checked with Unity's == null, so a destroyed sprite or font is made
        /// again on the next access.
        /// </summary>
        private static Sprite _roundedSprite;
        private static Sprite _circleSprite;
        private static Sprite _gradientSprite;
        private static Font _font;

        /// <summary>A white rounded square with 14-pixel borders, meant for Image.Type.Sliced.</summary>
        public static Sprite RoundedSprite
        {
            get
            {
                // The 14-pixel border is wider than the 12-pixel radius, so the whole curve sits
                // in the corners that slicing never stretches.
                if (_roundedSprite == null) _roundedSprite = CreateShapeSprite("Rounded", 32, 12f, 14);
                return _roundedSprite;
            }
        }

        /// <summary>A white disc with soft edges.</summary>
        public static Sprite CircleSprite
        {
            get
            {
                if (_circleSprite == null) _circleSprite = CreateShapeSprite("Circle", 64, 32f, 0);
                return _circleSprite;
            }
        }

        private static Font UIFont
        {
            get
            {
                // Made once and shared by every Text that CreateText builds.
                if (_font == null) _font = Font.CreateDynamicFontFromOSFont(FontNames, 32);
                return _font;
            }
        }

        /// <summary>
        /// Without an EventSystem, buttons and sliders receive no pointer input. This adds one only
        /// when none is current and none can be found.
        /// </summary>
        public static void EnsureEventSystem()
        {
            if (EventSystem.current != null || UnityEngine.Object.FindAnyObjectByType<EventSystem>() != null) return;
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }

        public static Canvas CreateCanvas()
        {
            // The GraphicRaycaster lets images with raycastTarget on receive clicks.
            GameObject go = new GameObject("31 Showdown Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 0;

            // The layout is authored for 1920x1080 and scales evenly between width and height.
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A weight of 0.5 blends the width and height ratios, e.g. at 2560×1080 the ratios are
            // 1.333 and 1, giving a scale of sqrt(1.333 × 1) ≈ 1.155. At 1280×720 both ratios are
            // 0.667, so the scale is 0.667.
            scaler.matchWidthOrHeight = 0.5f;

            go.AddComponent<ShowdownSafeCanvas>();
            return canvas;
        }

        /// <summary>
        /// The gradient stretches over its parent and takes no clicks, so it can sit behind other
        /// controls.
        /// </summary>
        public static Component CreateGradientBackground(Transform parent)
        {
            if (_gradientSprite == null) _gradientSprite = CreateGradientSprite();
            Image image = CreateSpriteImage(parent, "Gradient Background", _gradientSprite, Color.white);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Slicing keeps the rounded corners at their pixel size whatever the panel's size.
        /// </summary>
        public static Image CreatePanel(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            Image image = CreateFlatImage(parent, name, color, anchorMin, anchorMax, offsetMin, offsetMax);
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            return image;
        }

        public static Image CreateFlatImage(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rect = CreateRect(parent, name, anchorMin, anchorMax, offsetMin, offsetMax);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            // Images catch clicks by default; callers turn this off for decoration, as the slider
            // fill does.
            image.raycastTarget = true;
            return image;
        }

        public static Image CreateSpriteImage(Transform parent, string name, Sprite sprite, Color color)
        {
            // This overload stretches the image over its parent and does not keep the aspect
            // ratio.
            return CreateSpriteImage(parent, name, sprite, color, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
        }

        public static Image CreateSpriteImage(Transform parent, string name, Sprite sprite, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, bool preserveAspect)
        {
            Image image = CreateFlatImage(parent, name, color, anchorMin, anchorMax, offsetMin, offsetMax);
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = preserveAspect;
            return image;
        }

        public static RectTransform CreateRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            // Passing false keeps local values, so the anchors and offsets set next are measured
            // in the parent's space.
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// The text stretches over its parent; callers set the offsets as insets. It wraps across
        /// the width but never cuts lines off vertically, so a label left at zero height by a
        /// layout group still shows.
        /// </summary>
        public static Text CreateText(Transform parent, string name, string text, int fontSize, Color color, TextAnchor anchor, FontStyle style = FontStyle.Normal)
        {
            // Stretches over the parent; the caller's offsets then act as insets.
            RectTransform rect = CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = UIFont;
            label.supportRichText = true;
            label.text = text ?? string.Empty;
            label.fontSize = fontSize;
            label.fontStyle = style;
            label.color = color;
            label.alignment = anchor;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never catch pointer events themselves.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The button keeps the default centre anchors, so size is its absolute size. Its label
        /// font scales with its height.
        /// </summary>
        public static Button CreateButton(Transform parent, string label, Action onClick, Color color, Vector2 size)
        {
            GameObject go = new GameObject(label + " Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = true;

            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            // Colour tint multiplies the image colour by these values. White leaves the base
            // colour, pressed darkens it to 82%, and disabled dims it and makes it partly
            // transparent. Hover brightening comes from ButtonHoverEffect instead.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            button.colors = colors;
            // With a null action no listener is added, so no click sound plays either.
            if (onClick != null)
            {
                button.onClick.AddListener(() =>
                {
                    ShowdownAudioManager.Instance?.PlayClick();
                    onClick();
                });
            }

            // Layout groups that control size read the button's size from here.
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.preferredWidth = size.x;
            layout.preferredHeight = size.y;
            // minHeight keeps layout groups from squeezing the button below its given height.
            layout.minHeight = size.y;

            // Font size is 36% of the height, rounded and clamped to 14–24, e.g. 44 gives 15.84,
            // which becomes 16, and 80 gives 28.8, which is capped at 24.
            int fontSize = Mathf.Clamp(Mathf.RoundToInt(size.y * 0.36f), 14, 24);
            Text text = CreateText(go.transform, "Label", label, fontSize, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            // Keeps the label 8 units from the sides and 2 from the top and bottom.
            text.rectTransform.offsetMin = new Vector2(8f, 2f);
            text.rectTransform.offsetMax = new Vector2(-8f, -2f);

            // Hover colour is the base colour moved 16% toward white.
            go.AddComponent<ButtonHoverEffect>().Configure(color, Color.Lerp(color, Color.white, 0.16f));
            return button;
        }

        /// <summary>
        /// Anchors and pivot at the parent's centre make anchoredPosition an offset from that
        /// centre and sizeDelta the absolute size.
        /// </summary>
        public static void SetCenteredRect(RectTransform rect, Vector2 anchoredPosition, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = anchoredPosition;
        }

        /// <summary>
        /// A white square whose corners are rounded by the radius, with a one-pixel soft edge.
        /// A radius of half the size gives a disc.
        /// </summary>
        private static Sprite CreateShapeSprite(string name, int size, float radius, int border)
        {
            // No mipmaps, so the sprite is drawn at one fixed resolution.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the pixel centre to the square shrunk by the radius.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (size - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (size - radius)));
                    // Alpha is 1 inside radius − 0.5 and 0 beyond radius + 0.5, ramping linearly
                    // over the one pixel between.
                    float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            // Pivot at the centre and 100 pixels per unit. The border vector is left, bottom,
            // right, top; the circle passes 0, so it has no slice border.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.name = name;
            return sprite;
        }

        /// <summary>A tall strip from deep teal at the top to near black at the bottom.</summary>
        private static Sprite CreateGradientSprite()
        {
            // Only two pixels wide, since the colour changes only vertically and the image is
            // stretched over its parent anyway.
            const int height = 64;
            Color top = new Color32(14, 42, 48, 255);
            Color bottom = new Color32(4, 9, 15, 255);
            Texture2D texture = new Texture2D(2, height, TextureFormat.RGBA32, false);
            texture.name = "Gradient";
            Color32[] pixels = new Color32[2 * height];
            for (int y = 0; y < height; y++)
            {
                // Row 0 is the texture's bottom row, so t = y / 63 runs from the bottom colour at
                // y 0 to the top colour at y 63.
                Color32 colour = Color.Lerp(bottom, top, y / (height - 1f));
                pixels[y * 2] = colour;
                pixels[y * 2 + 1] = colour;
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 2f, height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Gradient";
            return sprite;
        }
    }
}
