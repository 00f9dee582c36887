// Stand-in for the engine: UnityEvent and UnityEvent<T> invoking their listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2,
    }

    public abstract class UnityEventBase
    {
        /// <summary>Listeners set up in the editor; a stand-in event has none, so the count is 0.</summary>
        private readonly List<UnityEventCallState> m_persistentStates = new List<UnityEventCallState>();

        public int GetPersistentEventCount() => m_persistentStates.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            m_persistentStates[index] = state;
        }

        public abstract void RemoveAllListeners();

        /// <summary>Instantiate gives the copy no runtime listeners (they are not part of the saved object).</summary>
        internal UnityEventBase CloneForInstantiate()
        {
            return (UnityEventBase)Activator.CreateInstance(GetType(), true);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public override void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray()) a();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);

        public override void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in m_listeners.ToArray()) a(arg0);
        }
    }
}
