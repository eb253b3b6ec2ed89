/*
 * Declares the container settings that apply to every player alike and binds them through the
 * synced configuration into static entries that other code reads. CoreModule.Initialize must run
 * before any CoreSettings property is read, because each property stays null until it is bound.
 * The setters are internal, so only this assembly assigns them.
 */
using BepInEx.Configuration;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Core;

/// <summary>How the chests that Burrow shares are used by several players.</summary>
public enum SharedMode
{
    /// <summary>
    /// Off is the enum's default value and also the value the Shared Chests entry is bound with.
    /// </summary>
    Off,
    Full,
}

/// <summary>"0. Containers": which containers Burrow works with, for every player alike.</summary>
public static class CoreSettings
{
    public const string Section = "0. Containers";

    public static ConfigEntry<SharedMode> SharedChests { get; internal set; }

    public static ConfigEntry<bool> Ships { get; internal set; }

    public static ConfigEntry<bool> Carts { get; internal set; }

    public static ConfigEntry<bool> PlayerChests { get; internal set; }

    public static ConfigEntry<bool> HonourWards { get; internal set; }
}

public static class CoreModule
{
    public static void Initialize(SyncedConfiguration synced)
    {
        // Every entry in this section passes true as the last argument, as do Reach's Enabled and
        // both Shared Chests entries. The Stow entries, which are each player's own, leave it out.
        CoreSettings.SharedChests = synced.Bind(CoreSettings.Section, "Shared Chests", SharedMode.Off,
            "Off: a chest is used by one player at a time, as in the stock game. Full: several players use a chest at once and "
            + "every change is applied by the client that owns it. Multi-User Chests on means Full.", true);
        CoreSettings.Ships = synced.Bind(CoreSettings.Section, "Ships", true,
            "A ship's storage counts as a container.", true);
        CoreSettings.Carts = synced.Bind(CoreSettings.Section, "Carts", true,
            "A cart's storage counts as a container.", true);
        CoreSettings.PlayerChests = synced.Bind(CoreSettings.Section, "Player Chests", true,
            "Private chests count as containers, for the player who placed them only.", true);
        CoreSettings.HonourWards = synced.Bind(CoreSettings.Section, "Honour Wards", true,
            "A chest inside an active ward is used only by players the ward permits.", true);
    }
}
