// Stand-in of Unity's GameObject for running the game's scripts outside Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>The object's components; the first one is always its Transform.</summary>
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            Components.Add(t);
            EngineHost.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }

                return !Destroyed;
            }
        }

        /// <summary>
        /// Sends OnEnable (with Awake the first time) or OnDisable down the part of the hierarchy
        /// whose activeInHierarchy changes, and stops that part's coroutines on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value || Destroyed) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (activeInHierarchy != wasActive) EngineHost.HierarchyActivityChanged(this, !wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return EnsureRectTransform();
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent asked for " + componentType + ", which is not a concrete Component.");

            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                // Only m_Type0 of each RequireComponent is checked here. Unity's attribute can
                // name up to three types and adds each one that is missing.
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            Components.Add(component);
            if (component is MonoBehaviour behaviour) EngineHost.Register(behaviour);
            return component;
        }

        /// <summary>Replaces a plain Transform by a RectTransform keeping parent, children and sibling place, as Unity does.</summary>
        private RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            Transform old = transform;
            var rect = new RectTransform();
            rect.Attach(this);
            rect.Replace(old);
            Components[0] = rect;
            old.Destroyed = true;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T match && !component.Destroyed) return match;
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            return Components.FirstOrDefault(component => type.IsInstanceOfType(component) && !component.Destroyed);
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>Depth first, this object first; inactive objects only with includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            for (int i = 0; i < node.childCount; i++) CollectInChildren(node.GetChild(i), includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T match = t.gameObject.GetComponent<T>();
                if (match != null) return match;
            }

            return default;
        }
    }
}
