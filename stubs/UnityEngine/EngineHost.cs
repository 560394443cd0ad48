// Stand-in of the Unity player loop for running the game's scripts outside Unity: it boots the
// game's [RuntimeInitializeOnLoadMethod]s, runs frames (Start, Update, coroutines, LateUpdate,
// deferred destroys) and keeps the registries of live objects, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Only these messages are ever sent, and MessageMethods looks them up by these names in
        /// this order. Unlike Unity, methods such as FixedUpdate, OnGUI or OnApplicationQuit are
        /// never called.
        /// </summary>
        internal enum Message
        {
            Awake,
            OnEnable,
            Start,
            Update,
            LateUpdate,
            OnDisable,
            OnDestroy
        }

        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        /// <summary>Live behaviours sorted by [DefaultExecutionOrder], then creation order.</summary>
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<Object> _pendingDestroys = new List<Object>();
        private static readonly HashSet<KeyCode> _pressedKeys = new HashSet<KeyCode>();
        private static readonly Dictionary<Type, MethodInfo[]> _messageMethods = new Dictionary<Type, MethodInfo[]>();
        private static string _dataPath;

        /// <summary>Set by Application.Quit().</summary>
        public static bool QuitRequested { get; set; }

        /// <summary>Application.persistentDataPath: env SHOWDOWN31_DATA_DIR, else ~/.local/share/Showdown31, unless set.</summary>
        public static string DataPath
        {
            // Unlike Unity, which derives persistentDataPath from the company and product names in
            // the player settings, this value takes nothing from project settings.
            get
            {
                if (!string.IsNullOrEmpty(_dataPath)) return _dataPath;
                string fromEnv = Environment.GetEnvironmentVariable("SHOWDOWN31_DATA_DIR");
                if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Showdown31");
            }
            set
            {
                _dataPath = value;
                PlayerPrefs.Forget();
            }
        }

        /// <summary>Root folder of Resources.Load: Resources next to the program.</summary>
        public static string ResourcesPath => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] of the assemblies in Unity's load-type order.</summary>
        public static void Boot(params Assembly[] gameAssemblies)
        {
            var loadOrder = new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad
            };
            var methods = gameAssemblies
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(pair => pair.attribute != null)
                .ToList();
            foreach (RuntimeInitializeLoadType loadType in loadOrder)
            {
                foreach (var pair in methods.Where(pair => pair.attribute.loadType == loadType))
                {
                    Invoke(pair.method, null);
                }
            }
        }

        /// <summary>
        /// One frame: advances Time by deltaSeconds, then Start for new behaviours, Update, due
        /// coroutines, LateUpdate and the destroys requested during the frame.
        /// </summary>
        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            Input.BeginFrame(_pressedKeys);
            _pressedKeys.Clear();

            MonoBehaviour[] behaviours = _behaviours.ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Started || !behaviour.Awoken || !behaviour.isActiveAndEnabled) continue;
                behaviour.Started = true;
                SendMessage(behaviour, Message.Start);
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Started && behaviour.isActiveAndEnabled) SendMessage(behaviour, Message.Update);
            }

            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (!coroutine.Finished && IsReady(coroutine)) Step(coroutine);
            }

            _coroutines.RemoveAll(coroutine => coroutine.Finished);

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Started && behaviour.isActiveAndEnabled) SendMessage(behaviour, Message.LateUpdate);
            }

            while (_pendingDestroys.Count > 0)
            {
                Object[] destroys = _pendingDestroys.ToArray();
                _pendingDestroys.Clear();
                foreach (Object obj in destroys) DestroyNow(obj);
            }

            _gameObjects.RemoveAll(gameObject => gameObject.Destroyed);
            _behaviours.RemoveAll(behaviour => behaviour.Destroyed);
        }

        /// <summary>The key counts as pressed (GetKey and GetKeyDown) during the next frame only.</summary>
        public static void PressKey(KeyCode key) => _pressedKeys.Add(key);

        /// <summary>Live root GameObjects in creation order.</summary>
        public static IEnumerable<GameObject> RootObjects()
        {
            return _gameObjects.Where(gameObject => !gameObject.Destroyed && gameObject.transform.parent == null).ToList();
        }

        /// <summary>Destroys every object (with OnDisable/OnDestroy), forgets all registries and loaded prefs, resets Time, Screen and QuitRequested, so Boot can run again.</summary>
        public static void Shutdown()
        {
            foreach (GameObject root in RootObjects()) DestroyNow(root);
            _gameObjects.Clear();
            _behaviours.Clear();
            _coroutines.Clear();
            _pendingDestroys.Clear();
            _pressedKeys.Clear();
            Input.BeginFrame(_pressedKeys);
            Time.Reset();
            Screen.Reset();
            QuitRequested = false;
            PlayerPrefs.Forget();
            Resources.Forget();
        }

        internal static IEnumerable<GameObject> AllGameObjects() => _gameObjects.Where(gameObject => !gameObject.Destroyed).ToList();

        internal static void Register(GameObject gameObject) => _gameObjects.Add(gameObject);

        /// <summary>Adds a new behaviour in execution order; Awake and OnEnable run now if its object is active.</summary>
        internal static void Register(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            behaviour.ExecutionOrder = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            // Unity leaves the order among scripts with equal execution order unspecified. Here
            // FindIndex finds the first behaviour with a strictly greater order, so a tie goes
            // after all existing equals. For example, with orders -10, 0, 0, 5, a new 0 is
            // inserted at index 3.
            int index = _behaviours.FindIndex(other => other.ExecutionOrder > behaviour.ExecutionOrder);
            _behaviours.Insert(index < 0 ? _behaviours.Count : index, behaviour);
            if (behaviour.gameObject.activeInHierarchy) Wake(behaviour);
        }

        /// <summary>After a SetActive or SetParent: wakes and enables what became active below root, disables what became inactive.</summary>
        internal static void HierarchyActivityChanged(GameObject root, bool nowActive)
        {
            var nodes = new List<GameObject>();
            CollectSubtree(root.transform, nodes, true);
            foreach (GameObject node in nodes)
            {
                foreach (MonoBehaviour behaviour in node.Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.Destroyed) continue;
                    if (nowActive && node.activeInHierarchy)
                    {
                        Wake(behaviour);
                    }
                    else if (!nowActive)
                    {
                        SendMessage(behaviour, Message.OnDisable);
                        StopCoroutines(behaviour);
                    }
                }
            }
        }

        private static void Wake(MonoBehaviour behaviour)
        {
            SendMessage(behaviour, Message.Awake);
            SendMessage(behaviour, Message.OnEnable);
        }

        /// <summary>
        /// Sends a message by reflection; Awake only once, OnEnable/OnDisable only when the
        /// enabled state they report changes. Exceptions are logged, as in Unity.
        /// </summary>
        internal static void SendMessage(MonoBehaviour behaviour, Message message)
        {
            switch (message)
            {
                case Message.Awake:
                    if (behaviour.Awoken) return;
                    behaviour.Awoken = true;
                    break;
                case Message.OnEnable:
                    if (behaviour.EnableSent || !behaviour.Awoken || !behaviour.isActiveAndEnabled) return;
                    behaviour.EnableSent = true;
                    break;
                case Message.OnDisable:
                    if (!behaviour.EnableSent) return;
                    behaviour.EnableSent = false;
                    break;
            }

            MethodInfo method = MessageMethods(behaviour.GetType())[(int)message];
            if (method == null) return;
            if (Invoke(method, behaviour) is IEnumerator routine && behaviour.gameObject.activeInHierarchy)
                StartCoroutine(behaviour, routine);
        }

        private static object Invoke(MethodInfo method, object target)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
                return null;
            }
        }

        /// <summary>The parameterless message methods of a type, public or not, most derived first.</summary>
        private static MethodInfo[] MessageMethods(Type type)
        {
            if (_messageMethods.TryGetValue(type, out MethodInfo[] methods)) return methods;
            string[] names = Enum.GetNames(typeof(Message));
            methods = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                {
                    methods[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
            }

            _messageMethods[type] = methods;
            return methods;
        }

        /// <summary>root and its descendants; with activeOnly, children switched off by their own activeSelf are skipped.</summary>
        private static void CollectSubtree(Transform node, List<GameObject> nodes, bool activeOnly)
        {
            nodes.Add(node.gameObject);
            foreach (Transform child in node.Children)
            {
                if (!activeOnly || child.gameObject.activeSelf) CollectSubtree(child, nodes, activeOnly);
            }
        }

        internal static void ScheduleDestroy(Object obj) => _pendingDestroys.Add(obj);

        /// <summary>
        /// Destroys at once: a GameObject with its children (OnDisable, then OnDestroy, to every
        /// behaviour), a component, or an asset.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            switch (obj)
            {
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    return;
                case GameObject gameObject:
                    DestroyGameObject(gameObject);
                    return;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        SendMessage(behaviour, Message.OnDisable);
                        StopCoroutines(behaviour);
                        if (behaviour.Awoken) SendMessage(behaviour, Message.OnDestroy);
                    }

                    component.Destroyed = true;
                    component.gameObject.Components.Remove(component);
                    return;
                default:
                    obj.Destroyed = true;
                    return;
            }
        }

        private static void DestroyGameObject(GameObject gameObject)
        {
            var nodes = new List<GameObject>();
            CollectSubtree(gameObject.transform, nodes, false);
            var behaviours = nodes.SelectMany(node => node.Components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                SendMessage(behaviour, Message.OnDisable);
                StopCoroutines(behaviour);
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Awoken) SendMessage(behaviour, Message.OnDestroy);
            }

            gameObject.transform.Detach();
            foreach (GameObject node in nodes)
            {
                node.Destroyed = true;
                foreach (Component component in node.Components) component.Destroyed = true;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            owner.Coroutines.Add(coroutine);
            _coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            coroutine.Finished = true;
            coroutine.Owner.Coroutines.Remove(coroutine);
        }

        private static void StopCoroutines(MonoBehaviour behaviour)
        {
            foreach (Coroutine coroutine in behaviour.Coroutines.ToArray()) StopCoroutine(coroutine);
        }

        /// <summary>
        /// Runs the coroutine up to its next yield. A yielded IEnumerator runs inline as a nested
        /// routine; anything else is remembered as what to wait for. An exception ends the coroutine.
        /// </summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.Finished)
            {
                IEnumerator top = coroutine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    StopCoroutine(coroutine);
                    return;
                }

                if (coroutine.Finished) return;
                if (!moved)
                {
                    coroutine.Stack.Pop();
                    if (coroutine.Stack.Count == 0) StopCoroutine(coroutine);
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    coroutine.Stack.Push(nested);
                    continue;
                }

                coroutine.WaitingFor = current;
                coroutine.YieldFrame = Time.frameCount;
                // Unlike Unity, where WaitForSeconds counts scaled time so that Time.timeScale
                // stretches or pauses it, this wait is measured on unscaled elapsed time, the same
                // clock WaitForSecondsRealtime uses.
                if (current is WaitForSeconds wait) coroutine.ResumeTime = Time.UnscaledElapsed + wait.Seconds;
                if (current is WaitForSecondsRealtime realtimeWait) coroutine.ResumeTime = Time.UnscaledElapsed + realtimeWait.waitTime;
                return;
            }
        }

        /// <summary>Every wait lasts at least until the next frame.</summary>
        private static bool IsReady(Coroutine coroutine)
        {
            if (Time.frameCount <= coroutine.YieldFrame) return false;
            switch (coroutine.WaitingFor)
            {
                case WaitForSeconds _:
                case WaitForSecondsRealtime _:
                    return Time.UnscaledElapsed >= coroutine.ResumeTime;
                case Coroutine other:
                    return other.Finished;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return true;
            }
        }
    }
}
