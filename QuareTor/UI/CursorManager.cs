/*
 * Suppressed is the inverse of Unity's Cursor.visible, so setting true hides the pointer.
 */
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>暗転で画面を入れ替える間はマウスカーソルを隠す。</summary>
    public static class CursorManager
    {
        public static bool Suppressed
        {
            get => !Cursor.visible;
            set => Cursor.visible = !value;
        }
    }
}
