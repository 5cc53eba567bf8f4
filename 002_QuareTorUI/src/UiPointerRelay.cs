using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuareTor.UI
{
    /// <summary>
    /// ポインターイベントを、インターフェースを実装しない演出部品のメソッドへ中継する。
    /// </summary>
    public static class UiPointerRelay
    {
        /// <summary>
        /// target に中継部品を足す。down・up・deselect・scroll は null なら中継しない。
        /// cancel は無効化やフォーカス喪失でホバーや押下を捨てるときに呼ぶ。
        /// </summary>
        public static void Attach(GameObject target, MonoBehaviour owner, Action<PointerEventData> enter,
            Action<PointerEventData> exit, Action<PointerEventData> down, Action<PointerEventData> up, Action cancel,
            Action<BaseEventData> deselect = null, Action<PointerEventData> scroll = null)
        {
            // Only a relay that forwards scrolling takes scroll events, so a parent scroll view
            // still receives the wheel otherwise.
            Relay relay = scroll != null ? target.AddComponent<ScrollRelay>() : target.AddComponent<Relay>();
            relay.Owner = owner;
            relay.Enter = enter; relay.Exit = exit; relay.Down = down; relay.Up = up;
            relay.Cancel = cancel; relay.Deselect = deselect; relay.Scroll = scroll;
        }

        class Relay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
            IPointerUpHandler, IDeselectHandler
        {
            internal MonoBehaviour Owner;
            internal Action<PointerEventData> Enter, Exit, Down, Up, Scroll;
            internal Action<BaseEventData> Deselect;
            internal Action Cancel;

            // A destroyed owner receives nothing more.
            protected bool Live => Owner != null;

            public void OnPointerEnter(PointerEventData e) { if (Live) Enter?.Invoke(e); }
            public void OnPointerExit(PointerEventData e) { if (Live) Exit?.Invoke(e); }
            public void OnPointerDown(PointerEventData e) { if (Live) Down?.Invoke(e); }
            public void OnPointerUp(PointerEventData e) { if (Live) Up?.Invoke(e); }
            public void OnDeselect(BaseEventData e) { if (Live) Deselect?.Invoke(e); }
            void OnDisable() { if (Live) Cancel?.Invoke(); }
            void OnApplicationFocus(bool focus) { if (!focus && Live) Cancel?.Invoke(); }
        }

        class ScrollRelay : Relay, IScrollHandler
        {
            public void OnScroll(PointerEventData e) { if (Live) Scroll(e); }
        }
    }
}
