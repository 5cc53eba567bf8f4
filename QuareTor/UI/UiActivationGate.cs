/*
 * Holds back a press until a guard time has passed and any key held at Arm time has been released.
 * Arm records both conditions, and Ready is polled with the current time and key state.
 */
namespace QuareTor.UI
{
    /// <summary>
    /// 押下の受け付けを遅らせる門。Arm から guardSec 経ち、かつ Arm の時に押されていたキーが
    /// 一度離されてから通す。まだ Arm していなければ通す。
    /// </summary>
    public struct UiActivationGate
    {
        float _readyAt;
        bool _waitRelease;

        public void Arm(float now, float guardSec, bool heldNow)
        {
            // A negative or zero guard time adds no delay.
            _readyAt = now + (guardSec > 0f ? guardSec : 0f);
            _waitRelease = heldNow;
        }

        public bool Ready(float now, bool heldNow)
        {
            // Once a release has been seen, the wait stays cleared even if the key is pressed
            // again before the guard time ends.
            if (_waitRelease && !heldNow) _waitRelease = false;
            return !_waitRelease && now >= _readyAt;
        }
    }
}
