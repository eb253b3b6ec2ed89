using System;
using BepInEx.Configuration;
using Burrow.Core;
using ZalraRia.Burrow.Embedded.PatchGuard;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Capacity;

/// <summary>"5. Capacity": container sizes, the same for every player.</summary>
public static class CapacitySettings
{
    public const string Section = "5. Capacity";

    public static ConfigEntry<bool> Enabled { get; internal set; }
}

public static partial class CapacityModule
{
    public static void Initialize(SyncedConfiguration synced)
    {
        CapacitySettings.Enabled = synced.Bind(CapacitySettings.Section, "Enabled", true,
            "Containers take the sizes of the container-size file. Off: every container has its vanilla size.", true);
        OpenSizes();
        // A live change resizes the containers already in the scene.
        CapacitySettings.Enabled.SettingChanged += Guard.Wrap("container sizes", (object _, EventArgs _) => ContainerSizes.ApplyAll());
        Language.Add("burrow_more", "more");
    }
}
