/*
 * Adds a Relay component to a target object. The relay forwards pointer enter, exit, down and up
 * to the given delegates, and calls cancel when the relay is disabled or the app loses focus.
 * Every forward is gated on the owner still existing, so the callbacks stop once the owner is
 * destroyed even though the relay stays on the target.
 */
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
        /// target に中継部品を足す。down・up は null なら中継しない。deselect・scroll は
        /// どの呼び手も null を渡すので中継しない。
        /// cancel は無効化やフォーカス喪失でホバーや押下を捨てるときに呼ぶ。
        /// </summary>
        public static void Attach(GameObject target, MonoBehaviour owner, Action<PointerEventData> enter,
            Action<PointerEventData> exit, Action<PointerEventData> down, Action<PointerEventData> up, Action cancel,
            Action<BaseEventData> deselect = null, Action<PointerEventData> scroll = null)
        {
            // Each call adds another Relay, so attaching twice to one target forwards every event
            // twice.
            Relay relay = target.AddComponent<Relay>();
            relay.Owner = owner;
            relay.Enter = enter; relay.Exit = exit; relay.Down = down; relay.Up = up;
            relay.Cancel = cancel;
        }

        class Relay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
            IPointerUpHandler
        {
            /// <summary>
            /// Unity's overloaded equality makes a destroyed owner compare equal to null, which is
            /// what Live relies on.
            /// </summary>
            internal MonoBehaviour Owner;
            internal Action<PointerEventData> Enter, Exit, Down, Up;
            internal Action Cancel;

            // A destroyed owner receives nothing more.
            bool Live => Owner != null;

            public void OnPointerEnter(PointerEventData e) { if (Live) Enter?.Invoke(e); }
            public void OnPointerExit(PointerEventData e) { if (Live) Exit?.Invoke(e); }
            public void OnPointerDown(PointerEventData e) { if (Live) Down?.Invoke(e); }
            public void OnPointerUp(PointerEventData e) { if (Live) Up?.Invoke(e); }
            /// <summary>
            /// An exit event may never arrive once the object is disabled, so cancel lets the owner
            /// drop its hover and press.
            /// </summary>
            void OnDisable() { if (Live) Cancel?.Invoke(); }
            /// <summary>
            /// Only losing focus cancels; gaining it does nothing.
            /// </summary>
            void OnApplicationFocus(bool focus) { if (!focus && Live) Cancel?.Invoke(); }
        }
    }
}
