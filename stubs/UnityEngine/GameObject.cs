// Stand-in for Unity, written from the game's callers: GameObject with its components and active flags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's GameObject, this stub has no tag, layer, CompareTag or SendMessage.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Building;
        Transform m_Transform;

        /// <summary>
        /// Every constructor here takes a name; Unity also has a parameterless one that names the
        /// object "New Game Object".
        /// </summary>
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            World.Objects.Add(this);
            m_Building = true;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            SetTransform(rect ? new RectTransform() : new Transform());
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            m_Building = false;
            World.Activate(this);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        void SetTransform(Transform t)
        {
            t.m_GameObject = this;
            if (m_Transform != null)
            {
                m_Transform.CopyTo(t);
                int i = m_Components.IndexOf(m_Transform);
                m_Components[i] = t;
                var p = m_Transform.m_Parent;
                if (p != null) p.m_Children[p.m_Children.IndexOf(m_Transform)] = t;
                t.m_Parent = p;
                t.m_Children.AddRange(m_Transform.m_Children);
                foreach (var c in t.m_Children) c.m_Parent = t;
                m_Transform.m_Destroyed = true;
            }
            else m_Components.Add(t);
            m_Transform = t;
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            World.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (!(m_Transform is RectTransform)) SetTransform(new RectTransform());
                return m_Transform;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Behaviour b)
            {
                World.Behaviours.Add(b);
                if (!m_Building) World.Refresh(b);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l, false, true); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(results, false, true); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(l, true, includeInactive);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, true, includeInactive); return l.ToArray(); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components)
                        if (!c.m_Destroyed && c is T r) return r;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components)
                        if (!c.m_Destroyed && c is T r) l.Add(r);
            return l.ToArray();
        }

        void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T r) list.Add(r);
            if (children) foreach (var ch in m_Transform.m_Children.ToArray()) ch.gameObject.Collect(list, true, includeInactive);
        }

        // GameObject.Find: an active object by name, or by path "a/b/c" from a root.
        public static GameObject Find(string name)
        {
            foreach (var go in World.Objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    var path = name.TrimStart('/');
                    var root = go.transform;
                    if (root.parent != null) continue;
                    int cut = path.IndexOf('/');
                    if (root.name != path.Substring(0, cut)) continue;
                    var t = root.Find(path.Substring(cut + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in m_Components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            m_Destroyed = true;
            m_Transform.m_Destroyed = true;
            var p = m_Transform.m_Parent;
            if (p != null) p.m_Children.Remove(m_Transform);
            World.Objects.Remove(this);
        }
    }
}
