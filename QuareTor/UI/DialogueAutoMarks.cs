/*
 * Shows a count as a row of horizontally filled marks. SetCount sets the target and staggers start
 * delays, so marks fill left to right as the count grows and empty right to left as it shrinks.
 * Tick eases each mark's fill and alpha toward full or empty, then disables the component once
 * every mark has arrived. Quiet mode, reduced motion and edit mode make changes snap. Init must
 * run before SetCount or Tick.
 */
using UnityEngine;
using UnityEngine.UI;
namespace QuareTor.UI
{
    // Auto segment readout.
    internal sealed class DialogueAutoMarks : MonoBehaviour
    {
        private Image[] _marks;
        private float[] _progress, _delay;
        private int _count;
        private bool _quiet;
        internal void Init(Image[] marks)
        {
            _marks = marks;
            _progress = new float[marks.Length]; _delay = new float[marks.Length];
            foreach (var m in marks)
            {
                m.type = Image.Type.Filled;
                m.fillMethod = Image.FillMethod.Horizontal;
                m.fillOrigin = 0;
                m.fillAmount = 0f;
                m.enabled = false;
            }
            enabled = false; // dormant until SetCount; no wasted per-frame cost
        }
        internal void SetCount(int count, bool quiet)
        {
            if (_count == count && _quiet == quiet) return; // no wasted per-frame cost
            int oldCount = _count;
            _count = count;
            _quiet = quiet;
            for (int i = 0; i < _marks.Length; i++)
            {
                // Going from 1 to 3 with 4 marks gives ranks -1, 0, 1, 2, so mark 1 starts at once
                // and mark 2 one stagger later. Going from 3 to 1 gives ranks 2, 1, 0, -1, so mark
                // 2 empties first.
                int rank = count > oldCount ? i - oldCount : oldCount - 1 - i;
                _delay[i] = Mathf.Max(0, rank) * UxTuning.ReadingControlStaggerSec;
            }
            enabled = true;
            Tick(0f);
        }
        private void Update() => Tick(Time.unscaledDeltaTime);
        internal void Tick(float dt)
        {
            bool quiescent = true;
            bool instant = _quiet || GameSettings.ReduceUiMotion || !Application.isPlaying;
            for (int i = 0; i < _marks.Length; i++)
            {
                float want = i < _count ? 1f : 0f;
                // Only the part of dt beyond a mark's remaining delay moves it, so a delay can
                // expire partway through a frame.
                float gated = Mathf.Max(0f, dt - _delay[i]);
                _delay[i] = Mathf.Max(0f, _delay[i] - dt);
                _progress[i] = instant ? want : UxTuning.Follow(_progress[i], want, gated, UxTuning.AutoMarkRevealSec);
                // A mark is hidden only once it is empty and not wanted.
                _marks[i].enabled = want > 0f || _progress[i] > 0f;
                if (_marks[i].fillAmount != _progress[i]) _marks[i].fillAmount = _progress[i];
                // Alpha tracks fill and peaks at 0.78.
                Ui.SetColorAlpha(_marks[i], 0.78f * _progress[i]);
                if (_progress[i] != want) quiescent = false;
            }
            if (quiescent) enabled = false;
        }
    }
}
