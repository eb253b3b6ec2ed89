/*
 * Scales a station's extension range by a clamped multiplier applied to the first range seen for
 * each prefab. Because that first current value is remembered, reapplying does not compound:
 * current 5 with multiplier 2 gives 10, and a later call with current 10 still gives 10.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Burrow
{
    public sealed class StationExtensionRange
    {
        public const float Default = 2f;
        public const float Min = 1f;
        public const float Max = 10f;
        private readonly Dictionary<string, float> vanilla = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// NaN and both infinities fall back to Min rather than Max; other values are bounded to 1
        /// through 10.
        /// </summary>
        public static float Clamp(float multiplier) { return float.IsNaN(multiplier) || float.IsInfinity(multiplier) ? Min : Math.Max(Min, Math.Min(Max, multiplier)); }
        public float Effective(string prefab, float current, float multiplier)
        {
            if (prefab == null) throw new ArgumentNullException("prefab");
            float seen; if (!vanilla.TryGetValue(prefab, out seen)) vanilla[prefab] = seen = current;
            return seen * Clamp(multiplier);
        }
        public bool TryGetVanilla(string prefab, out float distance) { return vanilla.TryGetValue(prefab, out distance); }
    }
}
