// Stand-in for Unity, written from the game's callers: UnityEngine.Object with Unity's null rules, Destroy and Instantiate.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        readonly int m_Id = --s_NextId;
        internal bool m_Destroyed;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = IsAlive(a), lb = IsAlive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // Destroy waits for the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj)) return;
            World.DestroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        /// <summary>
        /// Empty in this stub, unlike Unity, where the target's root object is kept across scene
        /// loads; here objects go only through Destroy, DestroyImmediate or a world reset.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object => (T)FindAnyObjectByType(typeof(T));
        public static Object FindAnyObjectByType(Type type)
        {
            foreach (var go in World.Objects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type == typeof(GameObject)) return go;
                foreach (var c in go.m_Components)
                    if (c && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        // Clones the GameObject (and its children) the original belongs to; each component is a memberwise copy
        // re-bound to the copy, and references into the original hierarchy are pointed at their copies.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject srcGo = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            // An object outside any hierarchy comes back as a shallow copy that keeps the
            // original's instance ID, hash code and name. Unity gives the copy a new instance ID
            // and adds "(Clone)" to its name.
            if (srcGo == null) return (T)original.MemberwiseClone();
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(srcGo, map);
            foreach (var o in map.Values)
                if (o is Component comp && !(o is Transform)) Remap(comp, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.name = srcGo.name + "(Clone)";
            foreach (var o in map.Values) if (o is GameObject cg) cg.m_Building = false;
            World.Activate(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Building = true;
            map[src] = go;
            src.transform.CopyTo(go.transform);
            map[src.transform] = go.transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform) continue;
                // Every field is copied as it stands, serialized or not, and lists and arrays stay
                // shared with the original. Unity copies only serialized fields, and the rest keep
                // their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.ResetForClone(go);
                go.m_Components.Add(cc);
                if (cc is Behaviour b) World.Behaviours.Add(b);
                map[c] = cc;
            }
            foreach (var child in src.transform.m_Children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>
        /// Only fields whose own type derives from Object are pointed at the copies. References
        /// held inside arrays, lists or nested classes still lead into the original hierarchy,
        /// whereas Unity remaps those serialized references too.
        /// </summary>
        static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (var t = comp.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(comp) is Object v && map.TryGetValue(v, out var nv))
                        f.SetValue(comp, nv);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }
}
