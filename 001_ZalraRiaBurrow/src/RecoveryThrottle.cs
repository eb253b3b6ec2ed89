namespace ZalraRia.Burrow
{
    /// <summary>
    /// Lets a repeated recovery step or warning through at most once per interval, on the caller's
    /// clock. The first call always passes.
    /// </summary>
    public sealed class RecoveryThrottle
    {
        private readonly double interval;
        private double next = double.NegativeInfinity;
        public RecoveryThrottle(double intervalSeconds) { interval = intervalSeconds; }
        public bool TryEnter(double now)
        {
            if (now < next) return false;
            next = now + interval;
            return true;
        }
    }
}
