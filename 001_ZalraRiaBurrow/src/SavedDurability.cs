using System;

namespace ZalraRia.Burrow
{
    public static class SavedDurability
    {
        /// <summary>
        /// Rounds to hundredths and then adds half a step. For example, 12.341 becomes 1234 plus
        /// 0.5 times 0.01, which is 12.345.
        /// </summary>
        public static float Exact(float loaded) { return ((float)Math.Round(loaded * 100f) + 0.5f) * 0.01f; }
    }
}
