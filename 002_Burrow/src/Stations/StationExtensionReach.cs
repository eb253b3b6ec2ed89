/*
 * Scales how far station extensions connect to their station, using a server-synced multiplier. A
 * postfix on the extension's Awake applies the multiplier to each new extension. Changing the
 * setting reapplies it to every live extension through ApplyAll. Shutdown reapplies a multiplier
 * of 1 and drops the entry, so extensions created afterwards keep their own distance.
 */
using System;
using BepInEx.Configuration;
using Burrow;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.PatchGuard;
using ZalraRia.Burrow.Embedded.SyncedConfig;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Stations;

// Extends how far upgrade tools (anvil, chopping block, adze and the other extensions) connect to the
// crafting station they belong to.
public static class StationExtensionReach
{
    /// <summary>
    /// One instance is shared by every Apply call, whether it comes from Awake or from a reapply.
    /// </summary>
    private static readonly StationExtensionRange range = new();

    public static ConfigEntry<float> Multiplier { get; private set; }

    public static void Bind(SyncedConfiguration synced)
    {
        // This entry is synced and bounded to the range from StationExtensionRange.Min to
        // StationExtensionRange.Max.
        Multiplier = synced.Bind("1. Reach", "Station Extension Range Multiplier",
            StationExtensionRange.Default, "Upgrade tools (anvils, tanning rack, chopping block, adze and the other station extensions) connect to their "
            + "crafting station this many times farther than in vanilla. 1 is vanilla.",
            synced: true, acceptable: new AcceptableValueRange<float>(StationExtensionRange.Min, StationExtensionRange.Max));
        // Guard.Wrap wraps the handler under this label. On every change, the handler recomputes
        // all live extensions from the new value.
        Multiplier.SettingChanged += Guard.Wrap("station extension range",
            (object _, EventArgs _) => ApplyAll(Multiplier.Value));
    }

    [HarmonyPatch(typeof(StationExtension), "Awake")]
    private static class AwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(StationExtension __instance)
        {
            // The entry is null before Bind and after Shutdown, so extensions that wake during
            // those times are left unchanged.
            if (Multiplier is not null)
            {
                Apply(__instance, Multiplier.Value);
            }
        }
    }

    private static void Apply(StationExtension extension, float multiplier)
    {
        // The Unity != check also excludes destroyed objects that are still listed in
        // m_allExtensions.
        if (extension != null)
        {
            // The prefab name and the current distance go in, and the result overwrites the field
            // in place.
            extension.m_maxStationDistance = range.Effective(Utils.GetPrefabName(extension.gameObject),
                extension.m_maxStationDistance, multiplier);
        }
    }

    private static void ApplyAll(float multiplier)
    {
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            Apply(extension, multiplier);
        }
    }

    public static void Shutdown()
    {
        // This runs only when the entry is bound. It puts every live extension back through
        // Effective with a multiplier of 1 before the entry is dropped.
        if (Multiplier is not null)
        {
            ApplyAll(1f);
        }

        Multiplier = null;
    }
}
