/*
 * Serves as the BepInEx entry point that wires every Burrow module to Crucible's service registry.
 * Awake runs Initialize, which checks Crucible, registers the product, creates the shared synced
 * configuration, and binds each module. It then runs the two default upgrades, publishes
 * capabilities and applies every Harmony patch class outside the embedded namespaces. If any step
 * throws, OnDestroy unwinds the partial state and the exception is rethrown, so IsReady becomes
 * true only after a full success. Update drives each module's per-frame tick, and the static
 * Instance, Log and Synced are shared with the other modules.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Burrow.Capacity;
using Burrow.Core;
using Burrow.Integration;
using Burrow.Reach;
using Burrow.Resources;
using Burrow.Shared;
using Burrow.SharedTransfers;
using Burrow.Stacks;
using Burrow.Stations;
using Burrow.Stow;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.PatchGuard;
using ZalraRia.Burrow.Embedded.SyncedConfig;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Burrow;
using Version = System.Version;

/// <summary>
/// BepInEx loads Crucible, its UI and Jotunn first at these minimum versions and refuses to load
/// beside the named incompatible plugin. The Jotunn attribute requires every peer to run the mod
/// with a matching minor version.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.cyribex.crucible", "0.3.32")]
[BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[BepInIncompatibility("milkyteam.openkeep")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.cyribex.burrow";
    public const string PluginName = "Burrow";
    public const string PluginVersion = "0.3.30";
    /// <summary>
    /// This is the handle from Crucible's registry. Capabilities are added to it, Source exposes
    /// it, and OnDestroy disposes it.
    /// </summary>
    private ProductRegistration registration;
    private Harmony harmony;

    public static ManualLogSource Log { get; private set; }

    public static SyncedConfiguration Synced { get; private set; }

    public static ConfigEntry<bool> LockConfiguration { get; private set; }

    public static Plugin Instance { get; private set; }

    public static bool IsReady { get; private set; }

    public NativeResourceProvider Resources { get; private set; }

    internal SharedTransferService Transfers { get; private set; }

    /// <summary>
    /// This is null before Initialize assigns Instance and after OnDestroy clears it.
    /// </summary>
    internal static ProductRegistration Source => Instance?.registration;

    private void Awake()
    {
        try
        {
            Initialize();
            IsReady = true;
        }
        catch
        {
            // OnDestroy doubles as rollback here. Its field teardown uses null-conditional calls,
            // so fields that Initialize never reached are skipped.
            OnDestroy();
            throw;
        }
    }

    private void Initialize()
    {
        // This check happens before any state is set, so a missing Crucible leaves nothing behind
        // to undo.
        if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady)
        {
            throw new InvalidOperationException("Crucible is required.");
        }

        Instance = this;
        Log = Logger;
        registration = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
            PluginGuid,
            PluginName,
            new Version(PluginVersion),
            contractMinimum: new Version(0, 1),
            contractLimit: new Version(0, 1),
            policy: MultiplayerPolicy.Required,
            familyCommand: "Hoard"));
        // Every module Bind or Initialize call below reads Synced, so it has to be created first.
        Synced = new SyncedConfiguration(this, Logger, PluginName, PluginVersion, VersionFloor.OldestAccepted(PluginVersion), modRequired: true);
        LockConfiguration = Synced.BindLocking(
            "General",
            "Lock Configuration",
            true,
            "Server administrators control shared storage settings.");
        CoreModule.Initialize(Synced);
        MultiUserChestYield.Bind(Synced);
        ReachModule.Initialize(Synced);
        StationExtensionReach.Bind(Synced);
        StowModule.Initialize(Synced);
        CapacityModule.Initialize(Synced);
        SceneReady.Initialize();
        PreviewSettings.Bind(Synced);
        ChestPreview.Initialize();
        StacksModule.Initialize(Synced);
        SharedModule.Initialize(Synced);
        // Both upgrades run after the modules have bound their settings. The hotkey upgrade reads
        // the Reach and Stow entries, and the setting upgrade only touches entries already bound
        // in the config.
        HotkeyDefaultsUpgrade.Run(Synced);
        SettingDefaultsUpgrade.Run(Synced);
        // The registry is resolved lazily on each call and yields null while Crucible is not
        // ready.
        PackPanelLink.Registry = () => ZalraRia.Cyribex.Crucible.Plugin.IsReady ? ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities : null;
        // Routing is deferred only when exactly one provider exists, it is owned by the expected
        // plugin id, and it resolves at version 1.0 as a Func<object, bool>. The && chain
        // short-circuits, so any mismatch returns false without calling the provider.
        ChestOps.NativeItemRouting = inventory =>
        {
            CapabilityRegistry capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
            System.Collections.Generic.IReadOnlyList<CapabilityMetadata> providers =
                capabilities.Providers("cyribex.mantle.itemrouting");
            return providers.Count == 1
                && providers[0].Owner == "com.cyribex.mantle"
                && capabilities.TryResolve("cyribex.mantle.itemrouting", new Version(1, 0), out System.Func<object, bool> own)
                && own(inventory);
        };
        Resources = new NativeResourceProvider();
        Transfers = new SharedTransferService(registration);
        // Resources must exist before it is published under the async resource capability.
        registration.AddCapability<IAsyncResourceProvider>("cyribex.resources.async", new Version(2, 0), Resources);
        registration.AddCapability<Func<object, bool>>("cyribex.burrow.inventory_hold", new Version(1, 0), NativeInventoryGuards.OwnHeld);
        IntegrationLinks.Register(registration);
        // A lambda is passed instead of the value, so the link always reads the current Resources,
        // which becomes null after OnDestroy.
        ChestSalvageLink.Register(registration, () => Resources);
        StowRowYield.Initialize(Info.Metadata, Logger);
        // The Harmony id equals the plugin GUID, so UnpatchSelf in OnDestroy removes patches made
        // through this instance.
        harmony = new Harmony(PluginGuid);
        StacksModule.HookSpawns(harmony);
        int patchFailures = 0;
        // Each patch class is applied separately, and failures are counted rather than stopping
        // the loop, so every failing class gets logged. Any failure then throws, and OnDestroy
        // unpatches whatever did succeed.
        foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
        {
            if (type.Namespace is not null && type.Namespace.StartsWith("ZalraRia.Burrow.Embedded.", StringComparison.Ordinal))
            {
                continue;
            }

            // Nested classes are included. For example, StationExtensionReach.AwakePatch carries
            // [HarmonyPatch] and is picked up here.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
            {
                continue;
            }

            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception exception)
            {
                patchFailures++;
                Logger.LogError($"Patch {type.FullName}: {exception}");
            }
        }

        if (patchFailures > 0)
        {
            throw new InvalidOperationException($"{patchFailures} Burrow patches failed to apply.");
        }

        // This runs only once every patch class has applied.
        Synced.Finish(harmony, 400);
        Guard.Install(harmony, Logger, Assembly.GetExecutingAssembly());
        Logger.LogInfo($"{PluginName} {PluginVersion} | Hoard | miteRen | storage modules loaded");
    }

    private void Start()
    {
        // Registered in Start, which Unity calls after Awake, instead of during Initialize.
        EpicLootLink.Register();
    }

    private void Update()
    {
        StowRowYield.Tick();
        // These two use null-conditional calls because OnDestroy sets them to null. Key handling
        // below uses unscaled time, so it does not follow the game's time scale.
        Transfers?.Tick();
        Resources?.Tick();
        NativeInventoryGuards.DrainDeaths();
        NativeInventoryGuards.DrainRemovals();
        PackPanelKeys.Tick(Time.unscaledTime);
        ReachModule.Tick();
        StowModule.Tick();
        Guard.Run("chest preview", ChestPreview.Tick);
    }

    private void OnDestroy()
    {
        // IsReady is cleared near the start, and Instance and Synced are dropped last. Transfers
        // and Resources are disposed and then set to null, so Update skips them afterwards.
        ChestOps.NativeItemRouting = null;
        IsReady = false;
        SceneReady.Shutdown();
        ChestPreview.Shutdown();
        StowRowYield.Shutdown();
        MultiUserChestYield.Shutdown();
        StationExtensionReach.Shutdown();
        Transfers?.Dispose();
        Transfers = null;
        Resources?.Dispose();
        Resources = null;
        harmony?.UnpatchSelf();
        Synced?.ConfigWatcher?.Dispose();
        registration?.Dispose();
        Instance = null;
        Synced = null;
    }
}
