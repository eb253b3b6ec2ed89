/*
 * Holds a language-name to key-to-caption table, built from one Row call per language so that
 * every language supplies the same four keys listed in Keys.
 */
using System.Collections.Generic;

namespace ZalraRia.Burrow {
// Data behind the Store column's caption rows: the label each behaviour row shows above its
// toggles. A language without a caption falls back to English.
public static class ColumnCaptions {
    public const string QuickStack = "burrow_stow_quickstack";
    public const string StoreAll = "burrow_stow_storeall";
    public const string TopUp = "burrow_stow_topup";
    public const string Sort = "burrow_stow_sort";

    public static readonly IReadOnlyList<string> Keys =
        new[] { QuickStack, StoreAll, TopUp, Sort };

    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Words =
        new Dictionary<string, IReadOnlyDictionary<string, string>> {
            ["English"] = Row("Quick stack", "Store all", "Top up", "Sort"),
            ["German"] = Row("Stapel", "Alles rein", "Füllen", "Ordne"),
            ["French"] = Row("Tasser", "Tout caser", "Garnir", "Trier"),
            ["Spanish"] = Row("Apilar", "Meter todo", "Llenar", "Orden"),
            ["Russian"] = Row("Сдать", "Всё в ящик", "Взять", "А-Я"),
            ["Korean"] = Row("빠른 쌓기", "모두 넣기", "채우기", "정렬"),
            ["Chinese"] = Row("快速 堆叠", "全部 存入", "补满", "整理"),
        };

    /// <summary>
    /// Language names match case-sensitively, so "german" finds nothing and falls through to the
    /// English caption. A null or unknown language, or a missing key, also uses English. A key
    /// English lacks returns null.
    /// </summary>
    public static string For(string language, string key) {
        if (language != null && Words.TryGetValue(language, out var words)
            && words.TryGetValue(key, out var caption))
            return caption;
        return Words["English"].TryGetValue(key, out var fallback) ? fallback : null;
    }

    /// <summary>
    /// Arguments are bound to keys by position, so swapping two of them mislabels those captions
    /// with no error.
    /// </summary>
    static IReadOnlyDictionary<string, string> Row(string quickStack, string storeAll, string topUp, string sort)
        => new Dictionary<string, string> {
            [QuickStack] = quickStack, [StoreAll] = storeAll,
            [TopUp] = topUp, [Sort] = sort,
        };
}
}
