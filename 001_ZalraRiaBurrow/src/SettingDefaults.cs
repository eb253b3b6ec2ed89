/*
 * Records which saved setting defaults have changed and plans a migration from a stored marker
 * version. A marker at or above Current gives an empty plan; an older marker, such as 0 when
 * Current is 1, is handed to HotkeyDefaults.Plan starting from version 0.
 */
using System.Collections.Generic;

namespace ZalraRia.Burrow
{
    public static class SettingDefaults
    {
        public const int Current = 1; public const string MarkerSection = "General"; public const string MarkerKey = "Setting Defaults Version";
        public readonly struct Change
        {
            public Change(string id, string oldDefault, string newDefault)
            {
                Id = id;
                OldDefault = oldDefault;
                NewDefault = newDefault;
            }
            public string Id { get; }
            public string OldDefault { get; }
            public string NewDefault { get; }
        }
        /// <summary>
        /// The only recorded change moves one setting's default from false to true.
        /// </summary>
        public static readonly IReadOnlyList<Change> Changes = new[] { new Change("2. Stow/Trash Uses Salvage", "false", "true") };
        public static List<string> Plan(int marker, IEnumerable<HotkeyDefaults.Saved> entries)
        {
            return marker >= Current ? new List<string>() : HotkeyDefaults.Plan(0, entries);
        }
    }
}
