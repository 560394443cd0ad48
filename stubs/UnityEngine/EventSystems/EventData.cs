// Stand-in of Unity's event data types (UnityEngine.EventSystems) for running the game's scripts outside Unity.
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public bool eligibleForClick { get; set; }

        /// <summary>Screen-space overlay canvases raycast without a camera.</summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }
}
