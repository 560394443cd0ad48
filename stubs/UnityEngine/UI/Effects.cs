// Stand-in of Unity's UI masks, mesh effects, canvas scaler and graphic raycaster for running the game's
// scripts outside Unity. Nothing is drawn; the raycaster hit-tests rects estimated by RectTransformUtility.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Hits every active, enabled raycast-target Graphic of its canvas whose rect holds the
    /// pointer, unless a CanvasGroup above blocks raycasts. Later-drawn graphics get a higher depth.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            int sortingOrder = canvas != null ? canvas.sortingOrder : 0;
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (!graphic.raycastTarget || !graphic.IsActive() || BlockedByGroup(graphic.transform))
                    continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, eventCamera))
                    continue;
                // Hits are appended in hierarchy order with depth set to the child index, and the
                // list is not sorted. Unity's GraphicRaycaster sorts its hits by depth, highest
                // first, and skips graphics that have no render depth.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    depth = i,
                    sortingOrder = sortingOrder,
                    screenPosition = eventData.position
                });
            }
        }

        private static bool BlockedByGroup(Transform from)
        {
            // This walk up the parents ignores CanvasGroup.ignoreParentGroups and canvases that
            // override sorting, which end the walk in Unity.
            for (Transform t = from; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.blocksRaycasts)
                        return true;
                }
            }
            return false;
        }
    }
}
