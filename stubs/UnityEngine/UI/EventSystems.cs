// Stand-in for Unity, written from the game's callers: UIBehaviour, pointer event data, the handler interfaces
// and EventTrigger (UnityEngine.EventSystems). ScreenReader delivers the events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        internal BaseEventData() { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }
        internal PointerEventData() { }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        // Screen-space overlay canvases have no camera.
        public Camera enterEventCamera => null;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    // Selection needs an EventSystem, which the game never names: this is declared, never called.
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }

    public enum EventTriggerType { PointerExit = 1, PointerDown = 2, PointerUp = 3 }

    // It takes every pointer event it lists, so those events stop here instead of reaching its parents.
    public class EventTrigger : MonoBehaviour, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerDown;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> m_Delegates;
        public List<Entry> triggers { get => m_Delegates ??= new List<Entry>(); set => m_Delegates = value; }

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); m_Delegates = null; }

        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            if (m_Delegates == null) return;
            foreach (var e in m_Delegates.ToArray())
                if (e.eventID == id) e.callback?.Invoke(eventData);
        }

        /// <summary>
        /// Only exit, down and up are taken here, so enter, click, scroll and other pointer events
        /// pass on to the parents. Unity's EventTrigger takes all of them, whether or not an entry
        /// lists them.
        /// </summary>
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
    }
}
