/*
 * Runs a one-time hotkey migration, gated by a hidden version entry in the config. It maps each
 * Reach and Stow shortcut entry to its prior default and passes the id, current text and prior
 * text of each one to HotkeyDefaults.Plan. Plan returns the ids to clear. Those entries are set to
 * the empty shortcut with autosave suspended, the version is stamped and the file is saved once.
 * The shortcut entries must already be bound before Run is called, because a null entry used as a
 * dictionary key throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Burrow.Reach;
using Burrow.Stow;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.SyncedConfig;
using UnityEngine;

namespace Burrow;

// Drops the prior default binding from hotkeys left on it, so the unbound default binds nothing and cannot
// shadow native keys. A hotkey already on the unbound default, or one the player rebound, is left untouched.
internal static class HotkeyDefaultsUpgrade
{
    public static void Run(SyncedConfiguration synced)
    {
        // This entry is hidden and read-only and is persisted in the config file. It reads 0 for a
        // config the upgrade never touched and is set to 1 below, so later starts return here at
        // once.
        ConfigEntry<int> version = synced.Bind("General", "Hotkey Defaults Version", 0, "Records that Burrow's hotkey defaults update ran for this player. Managed by Burrow.",
            tags: new ConfigurationManagerAttributes { Browsable = false, ReadOnly = true });
        if (version.Value >= 1)
        {
            return;
        }

        // binding -> the prior default
        Dictionary<ConfigEntry<KeyboardShortcut>, KeyboardShortcut> priorDefaults = new()
        {
            [ReachSettings.PullModifier] = new KeyboardShortcut(KeyCode.LeftAlt),
            [ReachSettings.ToggleKey] = new KeyboardShortcut(KeyCode.R, KeyCode.LeftAlt),
            [ReachSettings.LinkKey] = new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt),
            [StowSettings.TakeAllKey] = new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift),
            [StowSettings.TopUpKey] = new KeyboardShortcut(KeyCode.R),
            [StowSettings.SortContainerKey] = new KeyboardShortcut(KeyCode.Y),
            [StowSettings.FavouriteItemKey] = new KeyboardShortcut(KeyCode.F),
            [StowSettings.FavouriteSlotKey] = new KeyboardShortcut(KeyCode.F, KeyCode.LeftShift),
            [StowSettings.JunkKey] = new KeyboardShortcut(KeyCode.J),
            [StowSettings.TrashKey] = new KeyboardShortcut(KeyCode.Delete),
            [StowSettings.DestroyJunkKey] = new KeyboardShortcut(KeyCode.Delete, KeyCode.LeftShift),
            [StowSettings.FeedSourceKey] = new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt),
            [StowSettings.RouteModifier] = new KeyboardShortcut(KeyCode.LeftControl),
            [StowSettings.StoreOneKey] = new KeyboardShortcut(KeyCode.V),
            [StowSettings.FindKey] = new KeyboardShortcut(KeyCode.Z),
            [StowSettings.DumpKey] = new KeyboardShortcut(KeyCode.D, KeyCode.LeftAlt),
            [StowSettings.CyclePreviousKey] = new KeyboardShortcut(KeyCode.LeftArrow),
            [StowSettings.CycleNextKey] = new KeyboardShortcut(KeyCode.RightArrow),
        };
        // This builds a reverse lookup from a "Section/Key" id back to its entry, because Plan
        // works only with ids. ToDictionary throws if two entries produce the same id.
        Dictionary<string, ConfigEntry<KeyboardShortcut>> byId = priorDefaults.Keys.ToDictionary(Id);

        // Both values go in as TOML text. A shortcut therefore matches its prior default only when
        // it serializes exactly the same way, for example "R" against the prior TopUpKey default.
        List<string> changed = HotkeyDefaults.Plan(version.Value,
            priorDefaults.Select(pair => new HotkeyDefaults.Saved(Id(pair.Key), Text(pair.Key.Value), Text(pair.Value))));

        ConfigFile config = synced.Config;
        // Autosave is switched off so that each clear and the version stamp do not write the file
        // separately. The finally block restores the player's autosave setting even if a set
        // throws.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (string id in changed)
            {
                // KeyboardShortcut.Empty is the unbound shortcut.
                byId[id].Value = KeyboardShortcut.Empty;
            }

            version.Value = 1;
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }

        // Save runs even when nothing was cleared, so the version 1 stamp still reaches the file.
        // An exception in the loop skips this call and propagates.
        config.Save();
        if (changed.Count > 0)
        {
            Plugin.Log.LogInfo("Hotkey defaults updated: " + string.Join(", ", changed)
                + " now start unbound (they held the old default). Customized keys were kept; rebind any of them in Almanac.");
        }
    }

    /// <summary>
    /// Ids take the form "Section/Key", the same form SettingDefaultsUpgrade splits at the first
    /// slash.
    /// </summary>
    private static string Id(ConfigEntry<KeyboardShortcut> entry)
    {
        return entry.Definition.Section + "/" + entry.Definition.Key;
    }

    private static string Text(KeyboardShortcut shortcut)
    {
        // BepInEx's TOML converter gives the same text that is written to the config file, so the
        // comparison works on stored form.
        return TomlTypeConverter.ConvertToString(shortcut, typeof(KeyboardShortcut));
    }
}
