using System.Collections.Generic;

namespace ZalraRia.Burrow.Embedded.YamlConfig
{
    /// <summary>
    /// Serialization pair for one mod's (name -> content) file set, sent over an
    /// <see href="https://github.com/Valheim-Modding/Wiki/wiki/RPCs">RPC</see>.
    /// Type-opaque - strings and one List of strings.
    /// </summary>
    internal static class YamlFileList
    {
        /// <summary>(name -> content) to a flat [name0, content0, name1, content1, ...] list.</summary>
        public static List<string> Flatten(IReadOnlyDictionary<string, string> files)
        {
            // Sized for two slots per file, one for the name and one for the content.
            var list = new List<string>(files.Count * 2);
            foreach (var kv in files)
            {
                list.Add(kv.Key);
                list.Add(kv.Value);
            }
            return list;
        }

        /// <summary>The flat [name0, content0, ...] list back to (name -> content), in order.</summary>
        public static Dictionary<string, string> Unflatten(List<string>? list)
        {
            var files = new Dictionary<string, string>();
            // A null list gives an empty dictionary. The i + 1 bound drops a trailing name that
            // has no content after it.
            for (int i = 0; list != null && i + 1 < list.Count; i += 2)
            {
                // Index assignment, so a repeated name keeps its last content instead of throwing.
                files[list[i]] = list[i + 1];
            }
            return files;
        }
    }
}
