/*
 * Turns a chest's items into display rows. It can merge items with the same prefab, name, quality
 * and variant, then sorts by a chosen key with fixed tie-breaks and trims to a maximum while
 * reporting how many rows were cut. Helpers split rows into at most three balanced columns and
 * format a capacity line and an item label.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Burrow {
public sealed class PreviewItem {
    public PreviewItem(string name, string prefab, int quality, int variant, int count,
                       float unitValue, float unitWeight) {
        // Null names and prefabs become empty strings, so grouping keys and name comparisons never
        // meet null.
        Name = name ?? "";
        Prefab = prefab ?? "";
        Quality = quality;
        Variant = variant;
        Count = count;
        UnitValue = unitValue;
        UnitWeight = unitWeight;
    }
    public string Name { get; }
    public string Prefab { get; }
    public int Quality { get; }
    public int Variant { get; }
    public int Count { get; }
    public float UnitValue { get; }
    public float UnitWeight { get; }
    // View-assigned icon. Core never reads it; hosts without textures leave it.
    public object Tag { get; set; }
}

public sealed class PreviewRow {
    public PreviewRow(PreviewItem first, int count) {
        First = first;
        Count = count;
    }
    public PreviewItem First { get; }
    public int Count { get; }
    public string Name => First.Name;
    public string Prefab => First.Prefab;
    public int Quality => First.Quality;
    /// <summary>
    /// Value and Weight scale the first item's unit figures by the row count; in a merged row, the
    /// unit figures of the other items are not consulted.
    /// </summary>
    public float Value => First.UnitValue * Count;
    public float Weight => First.UnitWeight * Count;
}

public static class ChestPreviewRules {
    public const int MaxColumns = 3;

    public static bool ShowsChest(int items, bool hideEmpty)
        => !hideEmpty || items > 0;

    public static List<PreviewRow> Rows(IEnumerable<PreviewItem> items, bool combine,
                                        PreviewSort sort, bool descending,
                                        int maxEntries, out int hidden) {
        var rows = new List<PreviewRow>();
        if (combine) {
            var groups = (items ?? Enumerable.Empty<PreviewItem>())
                .GroupBy(i => i.Prefab + "\u0001" + i.Name + "\u0001"
                            + i.Quality.ToString(CultureInfo.InvariantCulture) + "\u0001"
                            + i.Variant.ToString(CultureInfo.InvariantCulture));
            foreach (var group in groups)
                rows.Add(new PreviewRow(group.First(), group.Sum(i => i.Count)));
        } else {
            foreach (var item in items ?? Enumerable.Empty<PreviewItem>())
                rows.Add(new PreviewRow(item, item.Count));
        }
        rows.Sort((a, b) => Compare(a, b, sort, descending));
        hidden = 0;
        // A maxEntries of zero or less means no limit. Ten rows with a maximum of 4 keep the first
        // four after sorting and report 6 hidden.
        if (maxEntries > 0 && rows.Count > maxEntries) {
            hidden = rows.Count - maxEntries;
            rows.RemoveRange(maxEntries, hidden);
        }
        return rows;
    }

    /// <summary>
    /// Only the primary key flips for descending; the tie-breaks always put higher quality first,
    /// then name ignoring case, then the larger count first. An unlisted sort value sorts by Value.
    /// </summary>
    static int Compare(PreviewRow a, PreviewRow b, PreviewSort sort, bool descending) {
        int diff;
        switch (sort) {
            case PreviewSort.Weight:
                diff = a.Weight.CompareTo(b.Weight);
                break;
            case PreviewSort.Name:
                diff = string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
                break;
            case PreviewSort.Amount:
                diff = a.Count.CompareTo(b.Count);
                break;
            default:
                diff = a.Value.CompareTo(b.Value);
                break;
        }
        if (descending) diff = -diff;
        if (diff != 0) return diff;
        int quality = b.Quality.CompareTo(a.Quality);
        if (quality != 0) return quality;
        int name = string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
        return name != 0 ? name : b.Count.CompareTo(a.Count);
    }

    // Column widths for a balanced grid: the requested count capped at three
    // and at the row count, so taller columns finish first.
    public static int[] Columns(int rows, int columns) {
        // Columns at or below zero become 1. Seven rows with three columns give widths [3, 2, 2],
        // and zero rows give [0].
        int wanted = System.Math.Max(1, System.Math.Min(MaxColumns, columns));
        if (rows <= 0) return new[] { 0 };
        wanted = System.Math.Min(wanted, rows);
        var widths = new int[wanted];
        for (int i = 0; i < wanted; i++)
            widths[i] = rows / wanted + (i < rows % wanted ? 1 : 0);
        return widths;
    }

    public static string Capacity(int used, int total, string format) {
        if (string.IsNullOrEmpty(format)) return "";
        // A total at or below zero shows 0%. Math.Round rounds halves to even, so 1 of 8 (12.5)
        // shows 12. The format receives used, total and percent as {0}, {1} and {2}; a malformed
        // format gives an empty string rather than an exception.
        int percent = total <= 0 ? 0 : (int)System.Math.Round(100.0 * used / total);
        try {
            return string.Format(CultureInfo.InvariantCulture, format, used, total, percent);
        } catch (System.FormatException) {
            return "";
        }
    }

    public static string Label(string name, int quality, int count, bool showQuality) {
        string text = name ?? "";
        // Quality 1 or less and a count of 1 are left out, so ("Sword", 3, 2, true) gives "Sword
        // ★3 x2".
        if (showQuality && quality > 1) text += " ★" + quality.ToString(CultureInfo.InvariantCulture);
        if (count > 1) text += " x" + count.ToString(CultureInfo.InvariantCulture);
        return text;
    }
}
}
