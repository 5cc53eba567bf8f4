using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>暗転で画面を入れ替える間はマウスカーソルを隠す。</summary>
    public static class CursorManager
    {
        static bool _suppressed;

        public static bool Suppressed
        {
            get => _suppressed;
            set
            {
                _suppressed = value;
                Cursor.visible = !value;
            }
        }
    }
}
