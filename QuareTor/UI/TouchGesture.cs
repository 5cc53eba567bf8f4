using UnityEngine;
namespace QuareTor.UI
{
    /// <summary>
    /// One-finger gesture of a touch: a still long press (Hold, reported each frame until release)
    /// or a drag of at least swipePx (Swipe, reported once). default is idle.
    /// </summary>
    internal struct TouchGesture
    {
        internal enum Kind { None, Hold, Swipe }

        private bool _down, _moved;
        private Kind _fired;
        private Vector2 _start;
        private float _since;

        internal Kind Step(bool pressed, Vector2 layoutPos, float now, float holdSec, float swipePx, float holdMovePx)
        {
            if (!pressed)
            {
                _down = false;
                return Kind.None;
            }
            if (!_down)
            {
                _down = true;
                _moved = false;
                _fired = Kind.None;
                _start = layoutPos;
                _since = now;
                return Kind.None;
            }
            if (_fired != Kind.None) return _fired == Kind.Hold ? Kind.Hold : Kind.None;
            float dist = (layoutPos - _start).magnitude;
            // A finger that wandered past holdMovePx is a drag and never becomes a hold.
            if (dist > holdMovePx) _moved = true;
            if (dist >= swipePx) _fired = Kind.Swipe;
            else if (!_moved && now - _since >= holdSec) _fired = Kind.Hold;
            return _fired;
        }
    }
}
