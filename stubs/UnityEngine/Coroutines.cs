// Stand-in of Unity's coroutine and yield instruction types for running the game's scripts outside Unity.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A running coroutine; EngineHost steps it. Yielding it waits until it ends.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        /// <summary>The routine and the nested routines it yielded, innermost on top.</summary>
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Finished;
        /// <summary>What the coroutine waits for: null (next frame), a wait, a Coroutine or an AsyncOperation.</summary>
        internal object WaitingFor;
        internal int YieldFrame;
        internal double ResumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    /// <summary>Waits the given seconds of game time.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>Waits the given seconds of unscaled time; the wait starts each time it is yielded, so one instance can be reused.</summary>
    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    /// <summary>An operation finishing in the background; yielding it waits until isDone.</summary>
    public class AsyncOperation
    {
        private volatile bool _isDone;

        public bool isDone
        {
            get => _isDone;
            internal set => _isDone = value;
        }
    }
}
