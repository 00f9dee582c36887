// Stand-in for the engine: base of every engine object (name, instance id, destroy, find, instantiate).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
        HideAndDontSave = HideInHierarchy | DontSave | NotEditable,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public class Object
    {
        private static int s_nextInstanceId;

        private int m_instanceId;
        private bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
        }

        public string name
        {
            get => NameCore;
            set => NameCore = value ?? "";
        }

        internal virtual string NameCore
        {
            get => m_name;
            set => m_name = value;
        }

        public HideFlags hideFlags { get; set; }

        internal bool IsDestroyed => m_destroyed;

        internal bool DontDestroyOnLoadSet { get; set; }

        public int GetInstanceID() => m_instanceId;

        /// <summary>Marks the object destroyed so it compares equal to null from now on.</summary>
        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            OnStandInDestroyed();
        }

        /// <summary>Lets data holders drop what they hold once destroyed.</summary>
        internal virtual void OnStandInDestroyed()
        {
        }

        internal void AssignNewInstanceId()
        {
            m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
            m_destroyed = false;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other == null) return m_destroyed;
            return other is Object o && this == o;
        }

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the current frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform goes to its game object's DestroyHierarchy in the branch below, so the
            // whole object and its children are destroyed. Unity does not allow this: destroying a
            // Transform component logs an error, and nothing is destroyed.
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Transform tr)
            {
                // A transform goes with its game object.
                tr.gameObject.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                c.gameObject.RemoveComponent(c);
            }
            else
            {
                obj.MarkDestroyed();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.DontDestroyOnLoadSet = true;
            }
            else
            {
                target.DontDestroyOnLoadSet = true;
            }
        }

        /// <summary>Every live component of type T (or game object, when T is GameObject) in the scene.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.AllLive())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T asT) found.Add(asT);
                foreach (Component c in go.ComponentList)
                {
                    if (c is T match) found.Add(match);
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        public static T Instantiate<T>(T original) where T : Object => InstantiateInternal(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            InstantiateInternal(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            InstantiateInternal(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            InstantiateInternal(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            InstantiateInternal(original, parent, true, position, rotation);

        private static T InstantiateInternal<T>(T original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
            where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = sourceGo.CloneHierarchy(map);
            clone.name = sourceGo.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null)
            {
                if (position.HasValue)
                {
                    t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (worldSpace)
                {
                    t.SetParent(parent, false);
                    t.position = sourceGo.transform.position;
                    t.rotation = sourceGo.transform.rotation;
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            else if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            clone.RunActivation(false);
            return (T)map[original];
        }

        /// <summary>Copy of a non-scene object for Instantiate; data holders copy their own arrays.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.AssignNewInstanceId();
            return copy;
        }
    }
}
