// Stand-in for Unity, written from the game's callers: Component, Behaviour and MonoBehaviour (messages and coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal virtual void ResetForClone(GameObject go) { m_GameObject = go; }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_Awoken, m_Live, m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; World.Refresh(this); }
        }
        public bool isActiveAndEnabled => m_Live && !m_Destroyed;

        internal override void ResetForClone(GameObject go)
        {
            base.ResetForClone(go);
            m_Awoken = m_Live = m_Started = false;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (m_Live) { m_Live = false; World.Send(this, "OnDisable"); }
            if (m_Awoken) World.Send(this, "OnDestroy");
            base.DestroyNow();
            World.Behaviours.Remove(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour m_Owner;
        internal object m_Wait;
        internal float m_Until;
        internal int m_Frame;
        internal bool m_Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_Routines = new List<Coroutine>();

        /// <summary>
        /// Only the IEnumerator form exists here; Unity's MonoBehaviour can also start a coroutine
        /// by method name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("StartCoroutine on '" + name + "': its object is inactive or destroyed, so no routine runs.");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Routines.Add(co);
            World.Routines.Add(co);
            World.Step(co);
            return co;
        }

        /// <summary>
        /// This stub has no StopCoroutine for a single routine, which Unity's MonoBehaviour has, so
        /// only all of an object's routines can be stopped at once.
        /// </summary>
        public void StopAllCoroutines()
        {
            foreach (var co in m_Routines) co.m_Done = true;
            m_Routines.Clear();
        }

        internal override void ResetForClone(GameObject go)
        {
            base.ResetForClone(go);
            m_Routines = new List<Coroutine>();
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            StopAllCoroutines();
        }
    }
}
