/*
 * Finds which saved hotkey values to clear when a stored version marker is behind Current, and
 * lists section and key pairs in two groups.
 */
using System;
using System.Collections.Generic;
namespace ZalraRia.Burrow
{
// Versioned migration of defaults retired after release. Only an unchanged old default is cleared; customized
// values are preserved.
public static class HotkeyDefaults
{
    /// <summary>
    /// Plan does nothing for a marker of 1 or more; only a marker of 0 or below triggers the check.
    /// </summary>
    public const int Current = 1;
    public const string MarkerSection = "General";
    public const string MarkerKey = "Hotkey Defaults Version";
    /// <summary>
    /// Value is the saved setting, and OldDefault is the default it is compared with.
    /// </summary>
    public readonly struct Saved
    {
        public Saved(string id, string value, string oldDefault) { Id = id; Value = value; OldDefault = oldDefault; }
        public string Id { get; }
        public string Value { get; }
        public string OldDefault { get; }
    }
    public static List<string> Plan(int marker, IEnumerable<Saved> entries)
    {
        var clear = new List<string>();
        if (marker >= Current || entries == null) return clear;
        // The comparison is ordinal and case-sensitive, and a null Value is never cleared. With
        // marker 0, Value F5 and OldDefault F5 clears the id, while f5 keeps it.
        foreach (var entry in entries)
            if (entry.Value != null && string.Equals(entry.Value, entry.OldDefault, StringComparison.Ordinal))
                clear.Add(entry.Id);
        return clear;
    }
    private static KeyValuePair<string, string> Pair(string section, string key) =>
        new KeyValuePair<string, string>(section, key);
    /// <summary>
    /// Eighteen pairs, each with the section first and the key name second.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> NowUnbound =
        new[] {
        Pair("1. Reach", "Pull Modifier"), Pair("1. Reach", "Toggle Key"), Pair("1. Reach", "Link Key"),
        Pair("2. Stow", "Take All Key"), Pair("2. Stow", "Top Up Key"), Pair("2. Stow", "Sort Container Key"),
        Pair("2. Stow", "Favorite Item Key"), Pair("2. Stow", "Favorite Slot Key"), Pair("2. Stow", "Junk Key"),
        Pair("2. Stow", "Trash Key"), Pair("2. Stow", "Destroy Junk Key"), Pair("2. Stow", "Feed Source Key"),
        Pair("2. Stow", "Route Modifier"), Pair("2. Stow", "Store One Key"), Pair("2. Stow", "Find Key"),
        Pair("2. Stow", "Dump Key"), Pair("2. Stow", "Cycle Previous Key"), Pair("2. Stow", "Cycle Next Key")
    };
    /// <summary>
    /// Four pairs in the same section-then-key form.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> StillBound =
        new[] {
        Pair("2. Stow", "Quick Stack Key"), Pair("2. Stow", "Store All Key"), Pair("2. Stow", "Sort Inventory Key"),
        Pair("1. Reach", "Fill Modifier")
    };
}
}
