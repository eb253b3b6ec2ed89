/*
 * Declares the reach settings in the section "1. Reach" and binds them through the synced
 * configuration. Initialize fills the static entries, which stay null until it runs. Enabled gets
 * the trailing true that the container settings also get, while Show Links and the three hotkeys
 * are bound without it.
 */
using BepInEx.Configuration;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Reach;

/// <summary>"1. Reach": crafting and building from the containers in reach.</summary>
public static class ReachSettings
{
    public const string Section = "1. Reach";

    public static ConfigEntry<bool> Enabled { get; internal set; }

    public static ConfigEntry<bool> ShowLinks { get; internal set; }

    public static ConfigEntry<KeyboardShortcut> PullModifier { get; internal set; }

    public static ConfigEntry<KeyboardShortcut> ToggleKey { get; internal set; }

    public static ConfigEntry<KeyboardShortcut> LinkKey { get; internal set; }
}

public static partial class ReachModule
{
    public static void Initialize(SyncedConfiguration synced)
    {
        ReachSettings.Enabled = synced.Bind(ReachSettings.Section, "Enabled", true,
            "Crafting and building take missing ingredients from the containers in reach.", true);
        ReachSettings.ShowLinks = synced.Bind(ReachSettings.Section, "Show Links", true,
            "Placing a container shows the reach links of the container just placed.");
        // Hotkeys start unbound, so none shadows a key of the game or another add-on.
        ReachSettings.PullModifier = synced.Bind(ReachSettings.Section, "Pull Modifier", KeyboardShortcut.Empty,
            "Held to pull from the containers in reach. Unbound by default.");
        // Binding keeps a value already stored in the file. An old config that has Toggle Key =
        // LeftAlt + R keeps that shortcut, and Empty applies only where the line is absent.
        ReachSettings.ToggleKey = synced.Bind(ReachSettings.Section, "Toggle Key", KeyboardShortcut.Empty,
            "Turns reach on and off for you. Unbound by default.");
        ReachSettings.LinkKey = synced.Bind(ReachSettings.Section, "Link Key", KeyboardShortcut.Empty,
            "Shows the reach links of the container you look at. Unbound by default.");
    }
}
