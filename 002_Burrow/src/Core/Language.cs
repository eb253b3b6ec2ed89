using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Burrow;
using HarmonyLib;

namespace Burrow.Core;

public static class Language
{
    /// <summary>
    /// Keeps every registered word so that each later SetupLanguage can add it again; an Add made
    /// before Localization exists is kept here rather than lost.
    /// </summary>
    private static readonly Dictionary<string, string> words = new();

    public static string Add(string key, string english)
    {
        words[key] = english;
        if (Localization.m_instance != null)
            Localization.m_instance.AddWord(key, Word(Localization.m_instance, key, english));
        // The "$" token is what Localize later swaps for the registered wording.
        return "$" + key;
    }

    public static string Localize(string text)
        => Localization.m_instance == null ? text : Localization.m_instance.Localize(text);

    internal static void Install(Localization localization)
    {
        foreach (var pair in words)
            localization.AddWord(pair.Key, Word(localization, pair.Key, pair.Value));
    }

    // A key the translation tables know is that shelf's caption: the active
    // language's wording wins, wherever it was registered from. Everything
    // else is the author's one English string.
    static string Word(Localization localization, string key, string english)
        => ColumnCaptions.Keys.Contains(key)
            ? ColumnCaptions.For(localization.GetSelectedLanguage(), key) ?? english
            : english;
}

/// <summary>
/// Runs after every language setup, so words added earlier are added again in the newly selected
/// language.
/// </summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
public static class LanguageSetupPatch
{
    [HarmonyPostfix]
    public static void Postfix(Localization __instance) => Language.Install(__instance);
}
