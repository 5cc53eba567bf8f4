/*
 * Lets one wheel step pass, then rejects calls until now reaches that time plus minInterval.
 */
namespace QuareTor.UI
{
    /// <summary>ホイール送りの間隔を空ける。default のまま使える。</summary>
    internal struct WheelGate
    {
        private float _next;

        internal bool TryPass(float now, float minInterval)
        {
            if (now < _next) return false;
            _next = now + minInterval;
            return true;
        }
    }
}
