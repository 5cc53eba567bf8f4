/*
 * Keeps an ordered list of buttons under a root and an index into it. Bind rebuilds the list and
 * reapplies the focus look at the same index, Move steps with wraparound, and Handle reads UiInput
 * to move or press. Focus is an index only, so after Bind whichever button now sits at that index
 * gets it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuareTor.UI
{
    /// <summary>
    /// モーダルの中のボタンをキー操作で移る。フォーカスは描き直し（Bind）をまたいで位置で保つ。
    /// </summary>
    public sealed class UiNavigation
    {
        readonly List<Button> _buttons = new List<Button>();
        int _focus = -1;

        public void Reset()
        {
            _buttons.Clear();
            _focus = -1;
        }

        /// <summary>root の下のボタンを並び順に集める。ナビゲーションを切ったもの（暗幕など）は除く。</summary>
        public void Bind(Transform root)
        {
            _buttons.Clear();
            if (root != null)
                foreach (Button b in root.GetComponentsInChildren<Button>())
                    if (b.navigation.mode != Navigation.Mode.None) _buttons.Add(b);
            Apply();
        }

        /// <summary>step だけ移る（端で反対の端へ）。まだフォーカスがなければ step の向きの端から。</summary>
        public void Move(int step)
        {
            int n = _buttons.Count;
            if (n == 0 || step == 0) return;
            // Example: with 4 buttons and focus 0, a step of −1 gives ((−1 % 4) + 4) % 4 = 3.
            _focus = _focus < 0 ? (step > 0 ? 0 : n - 1) : ((_focus + step) % n + n) % n;
            Apply();
        }

        /// <summary>上下で移り、決定キーでフォーカス中のボタンを押す。</summary>
        public void Handle()
        {
            int v = UiInput.Vertical;
            if (v != 0) Move(v);
            else if (UiInput.Submit && _focus >= 0 && _focus < _buttons.Count) Ui.Activate(_buttons[_focus]);
        }

        void Apply()
        {
            for (int i = 0; i < _buttons.Count; i++)
                if (_buttons[i] != null) Ui.SetButtonFocused(_buttons[i], i == _focus);
        }
    }
}
