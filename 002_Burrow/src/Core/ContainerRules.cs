using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Burrow.Core;

/// <summary>
/// The container allowlist: a setting per container prefab, bound when the prefab is first asked
/// about, names ignoring case as ContainerPrefabs indexes them. A container is enabled until its
/// entry is turned off.
/// </summary>
public static class ContainerRules
{
    public const string Section = "0a. Allowlist";

    private static readonly Dictionary<string, ConfigEntry<bool>> entries = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

    public static bool IsEnabled(string prefab)
    {
        if (!entries.TryGetValue(prefab, out ConfigEntry<bool> entry))
        {
            entries[prefab] = entry = Plugin.Synced.Bind(Section, prefab, true, "Burrow uses containers of this kind.", true);
        }

        return entry.Value;
    }
}
