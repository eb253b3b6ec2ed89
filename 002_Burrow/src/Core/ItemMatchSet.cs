/*
 * Holds item matchers parsed from text entries and reports whether an item matches any of them.
 * Parse skips a null list and blank entries, and returns the shared Empty instance when nothing is
 * left.
 */
using System.Collections.Generic;

namespace Burrow.Core;

public sealed class ItemMatchSet
{
    readonly List<ItemMatcher> matchers;

    ItemMatchSet(List<ItemMatcher> matchers) { this.matchers = matchers; }

    public static ItemMatchSet Empty { get; } = new(new List<ItemMatcher>());

    public bool IsEmpty => matchers.Count == 0;

    public IReadOnlyList<ItemMatcher> Matchers => matchers;

    public static ItemMatchSet Parse(IEnumerable<string> entries, ItemGroups groups)
    {
        var parsed = new List<ItemMatcher>();
        if (entries != null)
            foreach (var entry in entries)
                if (!string.IsNullOrWhiteSpace(entry)) parsed.Add(ItemMatcher.Parse(entry, groups));
        return parsed.Count != 0 ? new ItemMatchSet(parsed) : Empty;
    }

    /// <summary>
    /// A null item or null shared data gives false before any matcher runs.
    /// </summary>
    public bool Matches(ItemDrop.ItemData item)
        => item != null && item.m_shared != null && Matches(ItemNames.PrefabName(item), item.m_shared);

    /// <summary>
    /// An empty set never matches; the first matcher that accepts ends the loop.
    /// </summary>
    public bool Matches(string prefabName, ItemDrop.ItemData.SharedData shared)
    {
        foreach (var matcher in matchers)
            if (matcher.Matches(prefabName, shared)) return true;
        return false;
    }

    public override string ToString() => string.Join(", ", matchers);
}
