// Stand-in for UnityEngine.GameObject: components, active state, hierarchy look-ups and Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        // Made inside a resource registration: a prefab asset, outside the scene (no messages, no Find).
        internal readonly bool m_IsAsset;

        public GameObject(string name)
        {
            this.name = name;
            m_IsAsset = Engine.assetScope > 0;
            m_Transform = (Transform)Engine.Attach(this, typeof(Transform));
            Engine.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored as the layer in this stub; Unity accepts only 0 to 31 and logs an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub; Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        internal bool inScene => !m_IsAsset && !m_Destroyed;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Engine.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>() => Collect<T>(false, true, false).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = Collect<T>(true, includeInactive, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, includeInactive, false).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Collect<T>(true, includeInactive, false));
        }
        public T GetComponentInParent<T>()
        {
            for (var t = m_Transform; t is not null; t = t.m_Parent)
                if (t.m_GameObject.activeInHierarchy && t.m_GameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

        // Depth first, this object first; inactive objects are skipped unless includeInactive.
        List<T> Collect<T>(bool children, bool includeInactive, bool firstOnly)
        {
            var result = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                foreach (var c in go.m_Components)
                {
                    if (c is T t) { result.Add(t); if (firstOnly) return; }
                }
                if (!children) return;
                foreach (var k in go.m_Transform.m_Children)
                {
                    if (firstOnly && result.Count > 0) return;
                    Walk(k.m_GameObject);
                }
            }
            Walk(this);
            return result;
        }

        // Only active objects in the scene are found.
        public static GameObject Find(string name)
        {
            foreach (var go in Engine.gameObjects)
                if (go.inScene && go.m_Name == name && go.activeInHierarchy) return go;
            return null;
        }
    }
}
