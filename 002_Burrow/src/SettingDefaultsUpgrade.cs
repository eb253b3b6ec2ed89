/*
 * Runs a one-time migration of changed setting defaults, gated by its own hidden version entry.
 * For each listed change whose setting is bound in this config, it compares the serialized current
 * value with the old default through SettingDefaults.Plan. The returned ids are written with their
 * new default text while autosave is suspended, then the version is stamped and the file is saved
 * once. The new values are logged.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow;

// Applies shipped default changes an existing config would otherwise keep forever. Each change carries the
// value it had replaced: a player whose config still holds it adopts the new default, while one who changed
// it to anything else keeps their value.
internal static class SettingDefaultsUpgrade
{
    public static void Run(SyncedConfiguration synced)
    {
        // This uses a separate key from the hotkey upgrade's version, so each migration stamps and
        // skips on its own.
        ConfigEntry<int> version = synced.Bind("General", "Setting Defaults Version", 0, "Records that Burrow's changed setting defaults were applied for this player. Managed by Burrow.",
            tags: new ConfigurationManagerAttributes { Browsable = false, ReadOnly = true });
        if (version.Value >= 1)
        {
            return;
        }

        ConfigFile config = synced.Config;
        Dictionary<string, (ConfigEntryBase Entry, SettingDefaults.Change Change)> entries = new();
        foreach (SettingDefaults.Change change in SettingDefaults.Changes)
        {
            // The id splits at the first slash. For example, "General/Foo" becomes section
            // "General" and key "Foo".
            int slash = change.Id.IndexOf('/');
            ConfigDefinition definition = new(change.Id.Substring(0, slash), change.Id.Substring(slash + 1));
            // Changes whose setting is not bound in this config are left out of both Plan and the
            // writes.
            if (config.ContainsKey(definition))
            {
                // Entries are keyed by id, so if an id appears twice in Changes, the later change
                // wins.
                entries[change.Id] = (config[definition], change);
            }
        }

        // Current values are taken as serialized text to match the string form of OldDefault. The
        // HotkeyDefaults.Saved record is reused as the comparison input.
        List<string> changed = SettingDefaults.Plan(version.Value,
            entries.Values.Select(pair => new HotkeyDefaults.Saved(pair.Change.Id, pair.Entry.GetSerializedValue(), pair.Change.OldDefault)));

        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (string id in changed)
            {
                // SetSerializedValue parses the NewDefault text through the entry's own type
                // converter.
                entries[id].Entry.SetSerializedValue(entries[id].Change.NewDefault);
            }

            version.Value = 1;
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }

        // Save runs even when the changed list is empty, so the version 1 stamp is persisted.
        config.Save();
        if (changed.Count > 0)
        {
            Plugin.Log.LogInfo("Setting defaults updated: "
                + string.Join(", ", changed.Select(id => id + " = " + entries[id].Change.NewDefault))
                + " (they held the old default). Values you changed were kept.");
        }
    }
}
