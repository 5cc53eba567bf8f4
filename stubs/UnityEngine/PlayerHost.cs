// Stand-in for Unity, written from the game's callers: the player loop (World) and its host API for stubs/Player and tests.
//
// PlayerHost (the host contract):
//   Start(game, persistentDataPath, args)  resets the world (destroys every object; resets time and input),
//       sets Application.persistentDataPath when given, calls the game's [RuntimeInitializeOnLoadMethod] statics in
//       Unity's order (SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad,
//       AfterSceneLoad), then runs one frame. args is accepted for the contract: the game reads its own arguments
//       (Environment.GetCommandLineArgs).
//   Frame()          runs one frame of 1/60 s: input edges, finished async operations, BeforeUpdate, Start, Update,
//                    coroutines, LateUpdate, end-of-frame coroutines, the destroy queue, audio, time advance.
//   Wait(seconds)    runs frames until that much game time has passed (at least one frame).
//   Press(key)       holds a key for the next frame and releases it the frame after; Hold/Release hold or let go.
//   Wheel(n)         scrolls the mouse wheel by n during the next frame.
//   QuitRequested    set when the game calls Application.Quit.
//   BeforeUpdate     event raised each frame after the input edges and before Start/Update: the UI part uses it to
//                    deliver queued pointer events at the point of a frame where Unity's EventSystem would.
//   Mouse position and buttons are set with Input.SetMousePosition and Input.SetMouseButton.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerHost
    {
        public static event Action BeforeUpdate;
        public static bool QuitRequested { get; internal set; }

        public static void Start(Assembly game, string persistentDataPath = null, string[] args = null)
        {
            World.Reset();
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            Resources.Reset();
            Application.Reset();
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (var t in LoadableTypes(game))
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && m.GetParameters().Length == 0)
                        methods.Add((a.loadType, m));
            foreach (var lt in order)
                foreach (var (t, m) in methods)
                    if (t == lt) World.Invoke(() => m.Invoke(null, null));
            Frame();
        }

        static IEnumerable<Type> LoadableTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static void Frame() => World.Frame(() => BeforeUpdate?.Invoke());

        public static void Wait(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            do Frame(); while (Time.unscaledTime < end - 1e-4f && !QuitRequested);
        }

        public static void Press(KeyCode key) => Input.Press(key);
        public static void Hold(KeyCode key) => Input.SetKey(key, true);
        public static void Release(KeyCode key) => Input.SetKey(key, false);
        public static void Wheel(float n) => Input.Wheel(n);
    }

    internal static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go.transform.parent == null) go.DestroyNow();
            foreach (var go in Objects.ToArray()) go.DestroyNow();
            Objects.Clear(); Behaviours.Clear(); DestroyQueue.Clear(); Routines.Clear(); Pending.Clear();
        }

        internal static void Invoke(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static MethodInfo Find(Type type, string name, int args)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(Behaviour) && m == null; t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args && !mi.IsGenericMethod) { m = mi; break; }
            return s_Methods[(type, name)] = m;
        }

        // Calls a message by reflection (any access level, inherited); an exception is logged and the loop goes on.
        internal static object Send(Behaviour b, string name, params object[] args)
        {
            var m = Find(b.GetType(), name, args.Length);
            if (m == null) return null;
            try { return m.Invoke(b, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void Broadcast(string name, params object[] args)
        {
            foreach (var b in Behaviours.ToArray()) if (b.m_Live && !b.m_Destroyed) Send(b, name, args);
        }

        // Awake once the object is active in the hierarchy; OnEnable/OnDisable as enabled && active changes.
        internal static void Refresh(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || b.m_GameObject.m_Building) return;
            bool active = b.m_GameObject.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
                if (b.m_Destroyed) return;
                active = b.m_GameObject.activeInHierarchy;
            }
            // As in Unity: disabling a behaviour keeps its coroutines; deactivating its object stops them.
            if (!active && b is MonoBehaviour mb) mb.StopAllCoroutines();
            bool want = active && b.enabled;
            if (want == b.m_Live) return;
            b.m_Live = want;
            Send(b, want ? "OnEnable" : "OnDisable");
        }

        // Refreshes every behaviour of the object and its children (after SetActive, SetParent or creation).
        internal static void Activate(GameObject go)
        {
            if (go.m_Destroyed || go.m_Building) return;
            foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (var ch in go.transform.m_Children.ToArray()) Activate(ch.gameObject);
        }

        internal static void Frame(Action beforeUpdate)
        {
            Input.BeginFrame();
            foreach (var op in Pending.ToArray()) { Pending.Remove(op); op.Finish(); }
            Invoke(beforeUpdate);
            foreach (var b in Behaviours.ToArray())
                if (b.m_Live && !b.m_Started && !b.m_Destroyed)
                {
                    b.m_Started = true;
                    if (Send(b, "Start") is IEnumerator e && b is MonoBehaviour mb) Invoke(() => mb.StartCoroutine(e));
                }
            foreach (var b in Behaviours.ToArray()) if (b.m_Live && b.m_Started && !b.m_Destroyed) Send(b, "Update");
            Resume(false);
            foreach (var b in Behaviours.ToArray()) if (b.m_Live && b.m_Started && !b.m_Destroyed) Send(b, "LateUpdate");
            Resume(true);
            while (DestroyQueue.Count > 0)
            {
                var o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                Invoke(() => { if (o) o.DestroyNow(); });
            }
            foreach (var b in Behaviours.ToArray()) if (b is AudioSource a && !b.m_Destroyed) a.Tick(Time.deltaTime);
            Input.EndFrame();
            Time.Advance();
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var co in Routines.ToArray())
            {
                if (co.m_Done || co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy)
                {
                    Routines.Remove(co);
                    Finish(co);
                    continue;
                }
                if ((co.m_Wait is WaitForEndOfFrame) != endOfFrame || (!endOfFrame && co.m_Frame == Time.frameCount)) continue;
                if (co.m_Wait is WaitForSeconds && Time.time < co.m_Until) continue;
                if (co.m_Wait is Coroutine c && !c.m_Done) continue;
                if (co.m_Wait is AsyncOperation op && !op.isDone) continue;
                Step(co);
                if (co.m_Done) Routines.Remove(co);
            }
        }

        // Runs a coroutine to its next yield and records what it waits for.
        internal static void Step(Coroutine co)
        {
            co.m_Frame = Time.frameCount;
            co.m_Wait = null;
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_Wait = cur;
                if (cur is WaitForSeconds w) co.m_Until = Time.time + w.m_Seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Owner.m_Routines.Remove(co);
        }
    }
}
