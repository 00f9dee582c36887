// Stand-in for the engine: Component, Behaviour and MonoBehaviour (lifecycle run by StandIn.EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject m_gameObject;

        internal bool AwakeCalled;
        internal bool EnableCalled;
        internal bool StartCalled;

        internal void Attach(GameObject owner)
        {
            m_gameObject = owner;
        }

        /// <summary>Called right after the component joins its game object (before Awake).</summary>
        internal virtual void OnStandInAdded()
        {
        }

        /// <summary>Called on an Instantiate copy after its fields were copied from source.</summary>
        internal virtual void OnStandInCloned(Component source, Dictionary<Object, Object> map)
        {
        }

        internal override string NameCore
        {
            get => m_gameObject != null ? m_gameObject.name : base.NameCore;
            set
            {
                if (m_gameObject != null) m_gameObject.name = value;
                else base.NameCore = value;
            }
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);

        /// <summary>
        /// GetComponentInParent is internal here, unlike Unity, where it is public on Component, so
        /// scripts outside this assembly cannot call it.
        /// </summary>
        internal T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (IsDestroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) EngineLoop.Activate(this);
                else EngineLoop.Deactivate(this, false);
            }
        }

        internal void SetEnabledRaw(bool value)
        {
            m_enabled = value;
        }

        public bool isActiveAndEnabled => m_enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntil;
        internal bool Done;
        internal int LastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal readonly List<(string Method, float Due, float Repeat)> Invokes = new List<(string, float, float)>();

        /// <summary>Runs the routine now up to its first yield; the frame loop carries it on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            Coroutine co = new Coroutine(this, routine);
            Coroutines.Add(co);
            EngineLoop.StepCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            Coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Coroutines) co.Done = true;
            Coroutines.Clear();
        }

        public void Invoke(string methodName, float time)
        {
            Invokes.Add((methodName, Time.time + time, -1f));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Invokes.Add((methodName, Time.time + time, repeatRate));
        }

        public void CancelInvoke()
        {
            Invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            Invokes.RemoveAll(i => i.Method == methodName);
        }

        public bool IsInvoking(string methodName) => Invokes.Exists(i => i.Method == methodName);
    }

    /// <summary>Copies component state for Instantiate: engine components keep all their fields, others their public ones.</summary>
    internal static class ComponentCopier
    {
        private static readonly Assembly s_engine = typeof(Object).Assembly;

        internal static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            if (source is Behaviour sb) ((Behaviour)copy).SetEnabledRaw(sb.enabled);
            for (Type t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == s_engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // For script types only public fields are copied, so private fields marked
                    // with SerializeField keep their defaults on the copy, unlike Unity's
                    // Instantiate, which copies them. Public fields of types Unity does not
                    // serialize, such as dictionaries, are copied here as well.
                    if (!engineType && !f.IsPublic) continue;
                    if (f.IsInitOnly && !engineType) continue;
                    f.SetValue(copy, CloneValue(f.GetValue(source), map));
                }
            }
            copy.OnStandInCloned(source, map);
        }

        internal static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy.GetValue(i);
                        if (e is Object eo && map.TryGetValue(eo, out Object mapped)) copy.SetValue(mapped, i);
                    }
                }
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)value)
                {
                    list.Add(e is Object eo && map.TryGetValue(eo, out Object mapped) ? mapped : e);
                }
                return list;
            }
            if (value is Events.UnityEventBase ev)
            {
                return ev.CloneForInstantiate();
            }
            // Any other reference is shared between source and copy, unlike Unity, where
            // Instantiate gives the clone its own instance of a serializable plain class held in a
            // field.
            return value;
        }
    }
}
