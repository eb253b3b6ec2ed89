/*
 * Matches the GUIDs of loaded modules against a fixed list of three sources and reports the first
 * one present. Match skips null and empty ids, compares ordinally, and returns null when none is
 * loaded.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Burrow
{
    public sealed class StowRowSource
    {
        public string Guid { get; }
        public string Name { get; }
        public StowRowSource(string guid, string name) { Guid = guid; Name = name; }
    }
    public static class StowRowStepAside
    {
        public const string ModuleId = "stow_buttons", TextKey = "step_aside_stow_buttons";
        public static IReadOnlyList<StowRowSource> Sources { get; } = Array.AsReadOnly(new[] {
            new StowRowSource("authora.quick_stack_store", "Quick Stack Store Sort Trash Restock"),
            new StowRowSource("authorb.AutoStore", "AutoStore"),
            new StowRowSource("authorc.SimpleSort", "Simple Sort") });
        public static StowRowSource Match(IEnumerable<string> loadedGuids)
        {
            if (loadedGuids == null) throw new ArgumentNullException("loadedGuids");
            var loaded = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in loadedGuids) if (!string.IsNullOrEmpty(id)) loaded.Add(id);
            // When several are loaded, the earlier entry in Sources wins, whatever the order of
            // loadedGuids.
            foreach (StowRowSource source in Sources) if (loaded.Contains(source.Guid)) return source;
            return null;
        }
    }
}
