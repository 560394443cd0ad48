using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// The touch layout switch. On phones and tablets the canvas content sits in a safe-area layer
    /// that can be pinch-zoomed (see ShowdownSafeCanvas), and cards have no hover or inspect zoom.
    /// </summary>
    public static class ShowdownMobileLayout
    {
        public static bool Enabled => Application.isMobilePlatform;

        /// <summary>
        /// True from the start of a pinch until every finger is lifted; clicks and drags are
        /// ignored meanwhile.
        /// </summary>
        public static bool SuppressPointerActions { get; internal set; }

        /// <summary>
        /// The layer that holds the canvas content: the safe-area layer on the touch layout, else
        /// the canvas itself.
        /// </summary>
        public static Transform ContentParent(Canvas canvas)
        {
            if (canvas == null) return null;
            ShowdownSafeCanvas safeCanvas = canvas.GetComponent<ShowdownSafeCanvas>();
            return safeCanvas != null && safeCanvas.Content != null ? safeCanvas.Content : canvas.transform;
        }
    }
}
