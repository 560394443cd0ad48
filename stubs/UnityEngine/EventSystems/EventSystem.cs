// Stand-in of Unity's EventSystem, input modules and raycaster base (UnityEngine.EventSystems) for running the
// game's scripts outside Unity. Pointer input is delivered by ScreenDriver, not by the modules.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        private GameObject _selected;

        /// <summary>The first enabled event system, as in Unity.</summary>
        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(system => system == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this))
                s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            _selected = selected;
        }

        /// <summary>Every active raycaster in the live hierarchy; hits sorted topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (GameObject root in EngineHost.RootObjects())
            {
                foreach (BaseRaycaster raycaster in root.GetComponentsInChildren<BaseRaycaster>())
                {
                    if (raycaster.IsActive())
                        raycaster.Raycast(eventData, raycastResults);
                }
            }
            raycastResults.Sort((a, b) =>
            {
                if (a.sortingOrder != b.sortingOrder)
                    return b.sortingOrder.CompareTo(a.sortingOrder);
                return b.depth.CompareTo(a.depth);
            });
        }
    }

    public class StandaloneInputModule : UIBehaviour
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }
}
