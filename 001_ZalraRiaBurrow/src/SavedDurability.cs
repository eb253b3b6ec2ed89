using System;

namespace ZalraRia.Burrow
{
    public static class SavedDurability
    {
        /// <summary>
        /// Rounds to hundredths. For example, 12.341 becomes 1234 times 0.01, which is 12.34.
        /// </summary>
        public static float Exact(float loaded) { return (float)Math.Round(loaded * 100f) * 0.01f; }
    }
}
