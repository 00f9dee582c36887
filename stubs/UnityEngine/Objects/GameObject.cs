// Stand-in for the engine: scene object holding components, active state, layer and tag.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private int m_layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
                }
            }
            m_transform = (Transform)CreateComponentInstance(transformType);
            m_transform.Attach(this);
            m_components.Add(m_transform);
            s_live.Add(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
                }
            }
        }

        internal static List<GameObject> AllLive() => new List<GameObject>(s_live);

        internal List<Component> ComponentList => m_components;

        public Transform transform => m_transform;

        public GameObject gameObject => this;

        public int layer
        {
            get => m_layer;
            // Any int is accepted here, unlike Unity, where a layer outside 0 to 31 is rejected
            // with an error.
            set => m_layer = value;
        }

        /// <summary>
        /// Any string can be set as the tag here, unlike Unity, which throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool isStatic { get; set; }

        /// <summary>
        /// CompareTag is internal here and does a plain string comparison, unlike Unity, where it
        /// is public and reports an error for an undefined tag.
        /// </summary>
        internal bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !m_activeSelf) return false;
                Transform parent = m_transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            List<(GameObject, bool)> before = m_transform.SnapshotActive();
            m_activeSelf = value;
            EngineLoop.ApplyActiveChanges(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                ReplaceTransform((Transform)CreateComponentInstance(componentType));
                return m_transform;
            }
            Component c = (Component)CreateComponentInstance(componentType);
            c.Attach(this);
            m_components.Add(c);
            c.OnStandInAdded();
            if (activeInHierarchy)
            {
                EngineLoop.Activate(c);
            }
            return c;
        }

        internal static object CreateComponentInstance(Type type)
        {
            return Activator.CreateInstance(type, true);
        }

        /// <summary>Swaps the plain Transform for a RectTransform (or other transform type), keeping place and children.</summary>
        private void ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.Attach(this);
            replacement.TakeOver(old);
            int index = m_components.IndexOf(old);
            m_components[index] = replacement;
            m_transform = replacement;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T match) return match;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in m_transform.WalkDepthFirst())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (GameObject go in m_transform.WalkDepthFirst())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                {
                    if (c is T match) found.Add(match);
                }
            }
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            foreach (GameObject go in m_transform.WalkDepthFirst())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                {
                    if (type.IsInstanceOfType(c)) found.Add(c);
                }
            }
            return found.ToArray();
        }

        internal T GetComponentInParent<T>()
        {
            // This walk takes components from inactive objects too, and the method is internal,
            // unlike Unity's public GetComponentInParent, which by default skips inactive game
            // objects.
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>Removes one component: OnDisable, OnDestroy, then it counts as null.</summary>
        internal void RemoveComponent(Component c)
        {
            if (!m_components.Contains(c)) return;
            EngineLoop.Deactivate(c, true);
            m_components.Remove(c);
            c.MarkDestroyed();
        }

        /// <summary>Destroys this object, its components and all children (children first).</summary>
        internal void DestroyHierarchy()
        {
            if (IsDestroyed) return;
            List<GameObject> all = new List<GameObject>(m_transform.WalkDepthFirst());
            // OnDisable for everything that is running, then OnDestroy, deepest first.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                foreach (Component c in all[i].m_components.ToArray())
                {
                    EngineLoop.Deactivate(c, true);
                }
            }
            Transform parent = m_transform.parent;
            if (parent != null) parent.RemoveChild(m_transform);
            for (int i = all.Count - 1; i >= 0; i--)
            {
                GameObject go = all[i];
                foreach (Component c in go.m_components) c.MarkDestroyed();
                s_live.Remove(go);
                go.MarkDestroyed();
            }
        }

        /// <summary>Runs Awake/OnEnable on the components of this hierarchy that are active and have not run yet.</summary>
        internal void RunActivation(bool onlyThis)
        {
            if (!activeInHierarchy) return;
            foreach (GameObject go in m_transform.WalkDepthFirst())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (!c.IsDestroyed) EngineLoop.Activate(c);
                }
                if (onlyThis) break;
            }
        }

        /// <summary>Copies this hierarchy for Instantiate without running any callbacks; map receives old to new.</summary>
        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject root = CloneNode(map, pairs);
            foreach ((Component source, Component copy) in pairs)
            {
                ComponentCopier.CopyFields(source, copy, map);
            }
            return root;
        }

        private GameObject CloneNode(Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(name, m_transform.GetType());
            copy.m_activeSelf = m_activeSelf;
            copy.m_layer = m_layer;
            copy.tag = tag;
            copy.hideFlags = hideFlags;
            map[this] = copy;
            map[m_transform] = copy.m_transform;
            copy.m_transform.CopyLocalFrom(m_transform);
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                Component cc = (Component)CreateComponentInstance(c.GetType());
                cc.Attach(copy);
                copy.m_components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            for (int i = 0; i < m_transform.childCount; i++)
            {
                GameObject child = m_transform.GetChild(i).gameObject.CloneNode(map, pairs);
                child.m_transform.SetParentRaw(copy.m_transform);
            }
            return copy;
        }
    }
}
