using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// モーダルを閉じたあと、ID で結んだボタンへキー操作のフォーカスを戻して光らせる。
    /// 描き直しで作り直されたボタンには、直後の Bind で戻す。結ばれたことのない ID は無視する。
    /// </summary>
    public static class UiReturnCue
    {
        // Frames a request waits for the redraw that binds the new button.
        const int PendingFrames = 2;
        static readonly Dictionary<string, Button> _bound = new Dictionary<string, Button>();
        static string _pending;
        static int _pendingFrame;

        public static void Bind(Button button, string id)
        {
            if (button == null || id == null) return;
            _bound[id] = button;
            if (id == _pending && Time.frameCount - _pendingFrame <= PendingFrames) Focus(button);
        }

        /// <summary>root の画面（そのモーダル層を含む）にある、id で結んだボタンへ戻す。</summary>
        public static void Request(Transform root, string id)
        {
            if (root == null || id == null || !_bound.TryGetValue(id, out Button button)) return;
            _pending = id;
            _pendingFrame = Time.frameCount;
            // The modal root is a sibling of root under the screen's canvas, so the search covers
            // root's parent.
            Transform scope = root.parent != null ? root.parent : root;
            if (button != null && button.transform.IsChildOf(scope)) Focus(button);
        }

        static void Focus(Button button)
        {
            Ui.SetButtonFocused(button, true);
            UiReturnHighlight.Play(button);
        }
    }
}
