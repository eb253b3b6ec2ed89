/*
 * Binds each player's stow settings in the section "2. Stow": four switches and fifteen hotkeys.
 * It then registers the feed-source messages and the English column captions. None of these
 * entries passes the trailing true that the container settings use. Initialize must run before any
 * StowSettings property is read, because each stays null until bound.
 */
using BepInEx.Configuration;
using Burrow.Core;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Stow
{
    /// <summary>"2. Stow": each player's own sorting, trash and stow keys.</summary>
    public static class StowSettings
    {
        public const string Section = "2. Stow";

        public static ConfigEntry<bool> Enabled { get; internal set; }
        public static ConfigEntry<bool> AutoSortContainers { get; internal set; }
        public static ConfigEntry<bool> AutoSortInventory { get; internal set; }
        public static ConfigEntry<bool> TrashUsesSalvage { get; internal set; }

        /// <summary>
        /// All fifteen hotkeys are bound through the local Key function below, so each one defaults
        /// to KeyboardShortcut.Empty.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> TakeAllKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> TopUpKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> SortContainerKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> FavouriteItemKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> FavouriteSlotKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> JunkKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> TrashKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> DestroyJunkKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> FeedSourceKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> RouteModifier { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> StoreOneKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> FindKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> DumpKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> CyclePreviousKey { get; internal set; }
        public static ConfigEntry<KeyboardShortcut> CycleNextKey { get; internal set; }
    }

    public static partial class StowModule
    {
        public static void Initialize(SyncedConfiguration synced)
        {
            StowSettings.Enabled = synced.Bind(StowSettings.Section, "Enabled", true,
                "Burrow's stow features: sorting, favourites, junk and trash.");
            StowSettings.AutoSortContainers = synced.Bind(StowSettings.Section, "Auto Sort Containers", false,
                "A container is sorted each time you open it.");
            StowSettings.AutoSortInventory = synced.Bind(StowSettings.Section, "Auto Sort Inventory", false,
                "Your inventory is sorted when you open the inventory with a container.");
            // Was false before; SettingDefaultsUpgrade moves configs still on false to true.
            StowSettings.TrashUsesSalvage = synced.Bind(StowSettings.Section, "Trash Uses Salvage", true,
                "The trash button salvages an item where salvage is available, instead of destroying it.");

            // Hotkeys start unbound, so none shadows a key of the game or another add-on.
            ConfigEntry<KeyboardShortcut> Key(string key, string description)
                => synced.Bind(StowSettings.Section, key, KeyboardShortcut.Empty, description + " Unbound by default.");
            StowSettings.TakeAllKey = Key("Take All Key", "Takes everything from the open container.");
            StowSettings.TopUpKey = Key("Top Up Key", "Fills your part stacks from the open container.");
            StowSettings.SortContainerKey = Key("Sort Container Key", "Sorts the open container.");
            // The config keys are spelled "Favorite" while the properties say Favourite. The key
            // string is what the file and the host's set and get commands match, so renaming it
            // would leave stored values such as Favorite Item Key = F unread.
            StowSettings.FavouriteItemKey = Key("Favorite Item Key", "Marks the item under the cursor as a favourite, kept by every stow action.");
            StowSettings.FavouriteSlotKey = Key("Favorite Slot Key", "Marks the slot under the cursor as a favourite, kept by every stow action.");
            StowSettings.JunkKey = Key("Junk Key", "Marks the item under the cursor as junk.");
            StowSettings.TrashKey = Key("Trash Key", "Trashes the item under the cursor.");
            StowSettings.DestroyJunkKey = Key("Destroy Junk Key", "Destroys every item marked as junk.");
            StowSettings.FeedSourceKey = Key("Feed Source Key", "Makes the open container a feed source, or no longer one.");
            StowSettings.RouteModifier = Key("Route Modifier", "Held while moving an item to route it.");
            StowSettings.StoreOneKey = Key("Store One Key", "Stores one of the item under the cursor.");
            StowSettings.FindKey = Key("Find Key", "Finds the containers that hold the item under the cursor.");
            StowSettings.DumpKey = Key("Dump Key", "Puts your whole inventory, favourites excepted, into the open container.");
            StowSettings.CyclePreviousKey = Key("Cycle Previous Key", "Goes to the previous container.");
            StowSettings.CycleNextKey = Key("Cycle Next Key", "Goes to the next container.");

            // {0} is a composite-format placeholder, so whoever shows either feed-source message
            // must supply one argument.
            Language.Add("burrow_stow_feedsource_on", "{0} is now a feed source.");
            Language.Add("burrow_stow_feedsource_off", "{0} is no longer a feed source.");
            Language.Add("burrow_stow_feedsource_private", "A private chest cannot be a feed source.");
            // Only the English caption of each ColumnCaptions key is added here, under the key
            // itself.
            foreach (string key in ColumnCaptions.Keys)
            {
                Language.Add(key, ColumnCaptions.For("English", key));
            }
        }
    }
}
