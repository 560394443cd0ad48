// Stand-in of Unity's Component, Behaviour and MonoBehaviour for running the game's scripts outside Unity.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner) => _gameObject = owner;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Changing it on an active MonoBehaviour sends OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && !Destroyed)
                    EngineHost.SendMessage(behaviour, value ? EngineHost.Message.OnEnable : EngineHost.Message.OnDisable);
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Script base class. The engine messages (Awake, OnEnable, Start, Update, LateUpdate,
    /// OnDisable, OnDestroy) are found by reflection and sent by EngineHost.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        /// <summary>OnEnable was sent and OnDisable not yet.</summary>
        internal bool EnableSent;
        internal int ExecutionOrder;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield; null when the object is inactive, as in Unity.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("StartCoroutine got a null routine.");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }

            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) EngineHost.StopCoroutine(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray()) EngineHost.StopCoroutine(coroutine);
        }
    }
}
