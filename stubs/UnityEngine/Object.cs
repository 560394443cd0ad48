// Stand-in of Unity's Object (base of every engine object) for running the game's scripts outside Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }

    /// <summary>
    /// Base of engine objects. As in Unity, a destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        private static int _nextId;
        private string _name = string.Empty;

        internal readonly int Id = ++_nextId;
        internal bool Destroyed;
        internal bool DestroyPending;
        /// <summary>The Resources path this object was loaded from (written back by JsonUtility).</summary>
        internal string ResourcePath;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => Id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>Destroys the object at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.DestroyPending) return;
            obj.DestroyPending = true;
            EngineHost.ScheduleDestroy(obj);
        }

        /// <summary>There are no scenes, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>Live GameObjects or components of type T, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject gameObject in EngineHost.AllGameObjects())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !gameObject.activeInHierarchy) continue;
                if (gameObject is T asT)
                {
                    found.Add(asT);
                    continue;
                }

                foreach (Component component in gameObject.Components)
                {
                    if (component is T match && !component.Destroyed) found.Add(match);
                }
            }

            return found.ToArray();
        }
    }
}
