/*
 * Picks how shared chests are treated from three flags and recognizes one other module by its
 * GUID. Resolve gives stepping aside precedence over ignoring, and ignoring over the enabled flag;
 * with all three false the result is Configured. StepAsideMatch compares each loaded GUID
 * ordinally with Source and returns it on the first match, or null.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Burrow
{
    public enum MultiUserOutcome { Configured, AllUsers, SteppedAside, Ignored }
    public static class MultiUserChests
    {
        public const string ModuleId = "multi_user_chests";
        public const string TextKey = "step_aside_multi_user_chests";
        public const string IgnoreKey = "MUC_Ignore";
        /// <summary>
        /// The two-flag form treats ignored as false.
        /// </summary>
        public static MultiUserOutcome Resolve(bool enabled, bool steppedAside) { return Resolve(enabled, steppedAside, false); }
        public static MultiUserOutcome Resolve(bool enabled, bool steppedAside, bool ignored)
        {
            return steppedAside ? MultiUserOutcome.SteppedAside : ignored ? MultiUserOutcome.Ignored : enabled ? MultiUserOutcome.AllUsers : MultiUserOutcome.Configured;
        }
        public static StowRowSource StepAsideMatch(IEnumerable<string> loadedGuids)
        {
            if (loadedGuids == null) throw new ArgumentNullException("loadedGuids");
            foreach (string guid in loadedGuids) if (string.Equals(guid, Source.Guid, StringComparison.Ordinal)) return Source;
            return null;
        }
        public static StowRowSource Source { get; } = new StowRowSource("com.authord.valheim.MultiUserChest", "MultiUserChest");
    }
}
