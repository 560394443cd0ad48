// Stand-in of Unity's UIBehaviour (UnityEngine.EventSystems) for running the game's scripts outside Unity.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of every UI component: the engine messages as overridable methods.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }
}
