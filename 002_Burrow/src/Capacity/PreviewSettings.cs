using BepInEx.Configuration;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Capacity
{
    /// <summary>
    /// 5a: the preview panel's settings.
    ///
    /// All of them hidden from the F5 menu except the one a player would reasonably
    /// want to change there: "Enabled".
    /// </summary>
    public static class PreviewSettings
    {
        public const string Section = "5a. Chest Preview";

        /// <summary>Whether the panel is wanted at all. Visible: the one a player would reach for.</summary>
        public static ConfigEntry<bool> Enabled { get; private set; }

        public static ConfigEntry<KeyboardShortcut> ToggleKey { get; private set; }

        public static ConfigEntry<bool> ShowItemIcons { get; private set; }
        public static ConfigEntry<bool> ShowQuality { get; private set; }

        public static ConfigEntry<ZalraRia.Burrow.PreviewSort> SortBy { get; private set; }
        public static ConfigEntry<bool> SortDescending { get; private set; }

        public static ConfigEntry<bool> CombineStacks { get; private set; }

        /// <summary>Rows split over this many columns.</summary>
        public static ConfigEntry<int> Columns { get; private set; }

        /// <summary>At most this many rows; the rest become a '+ n more' line. 0 shows every row.</summary>
        public static ConfigEntry<int> MaxEntries { get; private set; }

        /// <summary>Where and how big the panel is, so a player can move it.</summary>
        public static ConfigEntry<float> ColumnWidth { get; private set; }
        public static ConfigEntry<float> PositionX { get; private set; }
        public static ConfigEntry<float> PositionY { get; private set; }
        public static ConfigEntry<float> Alpha { get; private set; }
        /// <summary>Opacity of the background only.</summary>
        public static ConfigEntry<float> BackgroundAlpha { get; private set; }

        public static ConfigEntry<string> CapacityFormat { get; private set; }

        /// <summary>
        /// On: a container with nothing in it shows no panel at all, only the vanilla
        /// hover. Off (the default): the panel opens on an empty container too, with
        /// its name and capacity and no rows.
        /// </summary>
        public static ConfigEntry<bool> HideEmpty { get; private set; }

        /// <summary>
        /// One array shared by every hidden entry. Browsable = false keeps an entry out of the
        /// in-game configuration manager list, but it still sits in the config file and can be
        /// edited there.
        /// </summary>
        private static readonly object?[] HiddenTags = { new ConfigurationManagerAttributes { Browsable = false } };

        /// <summary>
        /// Every property below stays null until this runs, so Bind has to come before anything
        /// reads a setting. The private setters mean only this method assigns them.
        /// </summary>
        public static void Bind(SyncedConfiguration synced)
        {
            // Bound without HiddenTags, so this is the one entry the menu lists.
            Enabled = synced.Bind(Section, "Enabled", true,
                "Burrow: show container contents in two columns of up to 24 entries each, then an overflow count. Only containers you may open are shown. Your local setting; changes apply immediately.");

            // KeyboardShortcut.Empty leaves the key unbound until a player sets one.
            ToggleKey = synced.Bind(Section, "Toggle Key", KeyboardShortcut.Empty,
                "Turns the chest preview on and off. Unbound by default; the F8 Cyribex menu has the same switch.",
                tags: HiddenTags);
            ShowItemIcons = synced.Bind(Section, "Show Item Icons", true,
                "Each row starts with the item's icon.", tags: HiddenTags);
            ShowQuality = synced.Bind(Section, "Show Quality", true,
                "Items above quality 1 show a star and their quality.", tags: HiddenTags);

            SortBy = synced.Bind(Section, "Sort By", ZalraRia.Burrow.PreviewSort.Value,
                "Value (the stack's worth), Weight (the stack's weight), Name or Amount.",
                tags: HiddenTags);
            SortDescending = synced.Bind(Section, "Sort Descending", false,
                "Largest (or Z) first. Off: smallest (or A) first, as Solo lists a chest.",
                tags: HiddenTags);

            CombineStacks = synced.Bind(Section, "Combine Stacks", true,
                "Stacks of the same item, quality and variant are shown as one row with their counts added up.",
                tags: HiddenTags);

            // Values outside 1 to 3 are not accepted.
            Columns = synced.Bind(Section, "Columns", 1,
                "Rows are split over this many columns.",
                false, new AcceptableValueRange<int>(1, 3), HiddenTags);

            // 0 is a real choice here and means no limit, not an empty panel.
            MaxEntries = synced.Bind(Section, "Max Entries", 24,
                "At most this many rows, then '+ n more'. 0 shows every row.",
                false, new AcceptableValueRange<int>(0, 200), HiddenTags);

            ColumnWidth = synced.Bind(Section, "Column Width", 284f,
                "Width of one column of the panel, in interface units.",
                false, new AcceptableValueRange<float>(120f, 600f), HiddenTags);
            // This is a fraction, not pixels. On a 1920-wide screen, 0.641 puts the left edge at
            // about 1231.
            PositionX = synced.Bind(Section, "Position X", 0.641f,
                "The panel's left edge, as a fraction of the screen width.",
                false, new AcceptableValueRange<float>(0f, 1f), HiddenTags);
            // This is measured from the bottom edge to the panel's middle. On a 1080-high screen,
            // 0.551 is about 595 up.
            PositionY = synced.Bind(Section, "Position Y", 0.551f,
                "The panel's middle, as a fraction of the screen height from the bottom.",
                false, new AcceptableValueRange<float>(0f, 1f), HiddenTags);
            // The floor of 0.1 stops the whole panel from going fully transparent. BackgroundAlpha
            // alone may still reach 0.
            Alpha = synced.Bind(Section, "Alpha", 1f,
                "Opacity of the whole panel.",
                false, new AcceptableValueRange<float>(0.1f, 1f), HiddenTags);
            BackgroundAlpha = synced.Bind(Section, "Background Alpha", 0.4f,
                "Opacity of the panel's background only.",
                false, new AcceptableValueRange<float>(0f, 1f), HiddenTags);

            // With 12 of 20 slots used, "{0}/{1}" reads "12/20". {2} gives the percent used, 60 in
            // that case. An empty string hides the label.
            CapacityFormat = synced.Bind(Section, "Capacity Format", "{0}/{1}",
                "Beside the chest's name: {0} used slots, {1} all slots, {2} percent used. Empty hides it.",
                tags: HiddenTags);

            // This one is hidden from the menu like the rest, although it is a per-player choice.
            HideEmpty = synced.Bind(Section, "Hide Preview For Empty Chests", false,
                "On: looking at an empty container shows no panel, only the hover prompt. " +
                "Off (default): the panel shows the empty chest with its name and capacity. " +
                "Per player (local); the host's settings do not change it.",
                tags: HiddenTags);
        }
    }
}
