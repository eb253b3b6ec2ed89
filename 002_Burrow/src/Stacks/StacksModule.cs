using BepInEx.Configuration;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Stacks;

/// <summary>"6. Stacks": whether Burrow owns the stacks feature, the same for every player.</summary>
public static class StacksSettings
{
    public const string Section = "6. Stacks";

    public static ConfigEntry<bool> Enabled { get; internal set; }
}

public static partial class StacksModule
{
    public static void Initialize(SyncedConfiguration synced)
    {
        StacksSettings.Enabled = synced.Bind(StacksSettings.Section, "Enabled", true,
            "Burrow handles item stacks. Off: stacks are left to the game and to other add-ons.", true);
    }
}
