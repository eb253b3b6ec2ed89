// Stand-in for the Crucible framework's translations (ZalraRia.Cyribex.Crucible): a product's texts per
// language, each language a flat JSON object {"key":"text"}. Text(key) answers in the game's selected
// language (Localization), or the language the product passes, falling back to English, then null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Register parses each language's JSON with FlatJson into its own map, keyed by language name
    /// without regard to case. It stores the catalog under its product, replacing any earlier one,
    /// and Dispose removes it only while it is still the one stored. Text reads the language fixed
    /// by the last Update, so a changed language shows only after Update runs. FlatJson accepts
    /// string values only and throws FormatException on anything else, which Register logs before
    /// skipping that language.
    /// </summary>
    public static class CyribexLanguages
    {
        public static readonly IReadOnlyList<string> Supported = new[] { "English", "German", "French", "Spanish", "Russian", "Korean", "Chinese" };
    }

    /// <summary>A product's JSON text per language name.</summary>
    public sealed class ProductTranslations
    {
        public string Product { get; }
        public IReadOnlyDictionary<string, string> Json { get; }
        public ProductTranslations(string product, IReadOnlyDictionary<string, string> json) { Product = product; Json = json; }
    }

    public sealed class CyribexTranslations : IDisposable
    {
        static readonly Dictionary<string, CyribexTranslations> products = new Dictionary<string, CyribexTranslations>(StringComparer.Ordinal);
        readonly string product;
        readonly Func<string> language;
        readonly Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string current;

        CyribexTranslations(string product, Func<string> language) { this.product = product; this.language = language; }

        /// <summary>Reads every language's JSON (a bad one is logged and skipped); language null: the game's.</summary>
        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, Func<string> language, ManualLogSource log)
        {
            var catalog = new CyribexTranslations(translations.Product, language);
            foreach (var pair in translations.Json)
            {
                try { catalog.texts[pair.Key] = FlatJson.Read(pair.Value); }
                catch (FormatException error) { log?.LogWarning($"{translations.Product} {pair.Key} translations: {error.Message}"); }
            }
            catalog.Update();
            products[translations.Product] = catalog;
            return catalog;
        }

        internal static CyribexTranslations Find(string product) => products.TryGetValue(product, out var found) ? found : null;

        /// <summary>Follows the selected language; called each frame.</summary>
        public void Update() =>
            current = language?.Invoke() ?? (Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null) ?? "English";

        public string Text(string key) =>
            Lookup(current, key) ?? Lookup("English", key);

        string Lookup(string name, string key) =>
            texts.TryGetValue(name, out var words) && words.TryGetValue(key, out var text) ? text : null;

        public void Dispose()
        {
            if (Find(product) == this) products.Remove(product);
        }
    }

    /// <summary>Reads a flat JSON object of strings.</summary>
    static class FlatJson
    {
        internal static Dictionary<string, string> Read(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            Expect(json, ref i, '{');
            if (Peek(json, ref i) == '}') { i++; return map; }
            while (true)
            {
                string key = String(json, ref i);
                Expect(json, ref i, ':');
                map[key] = String(json, ref i);
                if (Peek(json, ref i) == ',') { i++; continue; }
                Expect(json, ref i, '}');
                return map;
            }
        }

        static char Peek(string json, ref int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i < json.Length ? json[i] : throw new FormatException("unexpected end");
        }

        static void Expect(string json, ref int i, char c)
        {
            if (Peek(json, ref i) != c) throw new FormatException($"'{c}' expected at {i}");
            i++;
        }

        static string String(string json, ref int i)
        {
            Expect(json, ref i, '"');
            var text = new StringBuilder();
            for (char c; (c = Next(json, ref i)) != '"';)
            {
                if (c != '\\') { text.Append(c); continue; }
                c = Next(json, ref i);
                switch (c)
                {
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u':
                        if (i + 4 > json.Length) throw new FormatException("bad \\u escape");
                        text.Append((char)int.Parse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: text.Append(c); break;
                }
            }
            return text.ToString();
        }

        static char Next(string json, ref int i) => i < json.Length ? json[i++] : throw new FormatException("unterminated string");
    }
}
