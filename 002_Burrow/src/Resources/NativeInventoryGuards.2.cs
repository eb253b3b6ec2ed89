using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burrow.Core;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Resources;

/// <summary>Closes native paths around a real held inventory.</summary>
internal static class NativeInventoryGuards
{
    /// <summary>
    /// Set while this mod applies its own changes; every guard below lets the call through so held
    /// inventories can still be written by their holder.
    /// </summary>
    internal static bool Applying;
    private const int WildbloodHold = 0;
    private static readonly string[] HoldIds = ["cyribex.wildblood.inventory_hold"];
    private static readonly string[] HoldOwners = ["com.cyribex.wildblood"];
    private static readonly string[] HoldNames = ["wildblood"];
    /// <summary>
    /// Parallel to HoldIds, HoldOwners and HoldNames; index N in each describes the same companion
    /// hold.
    /// </summary>
    private static readonly Func<object?, bool>[] holds = new Func<object?, bool>[HoldIds.Length];
    private static readonly bool[] holdInvalid = new bool[HoldIds.Length];
    private static CapabilityRegistry? holdRegistry;
    /// <summary>
    /// Starts at -1 so the first registry seen always resolves, whatever its generation.
    /// </summary>
    private static int holdGeneration = -1;
    private static readonly FeatureLink wildbloodRunning = new(FeatureOwnerContract.Id("elite_creatures"));
    private static readonly HashSet<Player> deferredDeaths = [];
    private static readonly List<(Inventory Inventory, MethodBase Method, object?[] Args)>
        deferredRemovals = [];
    private static readonly Dictionary<Inventory, int> loading = new();
    private static bool replaying;
    private static bool warnedForeignHold;
    private static bool warnedDeferLimit;

    internal static bool OwnHeld(object? value) =>
        value is Inventory inventory
        && (Plugin.Instance?.Resources?.IsLocked(inventory) is true
            || Plugin.Instance?.Transfers?.IsLocked(inventory) is true);

    internal static bool Held(Inventory? inventory) =>
        Held(inventory, false);

    internal static bool Held(Inventory? inventory, bool admission) =>
        !Applying && (OwnHeld(inventory) || ForeignInventoryHeld(inventory, admission));

    private static void ResolveHolds(CapabilityRegistry capabilities)
    {
        // Holds are re-resolved only when the registry instance or its generation changes, so
        // lookups stay cheap per call.
        if (ReferenceEquals(capabilities, holdRegistry) && capabilities.Generation == holdGeneration)
        {
            return;
        }
        holdRegistry = capabilities;
        holdGeneration = capabilities.Generation;
        for (var index = 0; index < HoldIds.Length; index++)
        {
            holds[index] = null;
            holdInvalid[index] = false;
            try
            {
                var providers = capabilities.Providers(HoldIds[index]);
                if (providers.Count == 0)
                {
                    continue;
                }
                // More than one provider, a provider from another owner, or no 1.0 delegate marks
                // the hold invalid rather than absent, which later treats every inventory as held.
                if (providers.Count != 1 || providers[0].Owner != HoldOwners[index]
                    || !capabilities.TryResolve<Func<object?, bool>>(HoldIds[index], new Version(1, 0), out var hold)
                    || hold is null)
                {
                    holdInvalid[index] = true;
                    continue;
                }
                holds[index] = hold;
            }
            catch
            {
                holdInvalid[index] = true;
            }
        }
    }

    /// <summary>
    /// A companion hold that is present but broken counts as held, so mutation waits instead of
    /// racing it; only an absent hold counts as free.
    /// </summary>
    internal static bool ForeignInventoryHeld(Inventory? inventory, bool admission = false)
    {
        if (inventory is null || !ZalraRia.Cyribex.Crucible.Plugin.IsReady)
        {
            return false;
        }
        CapabilityRegistry capabilities;
        try
        {
            capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
            ResolveHolds(capabilities);
        }
        catch
        {
            return Unavailable("foreign");
        }
        for (var index = 0; index < HoldIds.Length; index++)
        {
            var hold = holds[index];
            if (hold is not null)
            {
                try
                {
                    if (hold(inventory))
                    {
                        return true;
                    }
                }
                catch
                {
                    return Unavailable(HoldNames[index]);
                }
            }
            else if (holdInvalid[index])
            {
                return Unavailable(HoldNames[index]);
            }
            else if (index == WildbloodHold && admission
                     && wildbloodRunning.TryOwned(capabilities, out var running)
                     && !running)
            {
                return Unavailable(HoldNames[index]);
            }
        }
        return false;
    }

    /// <summary>
    /// Always returns true so callers treat an unavailable hold as held; the warning is logged once
    /// per session.
    /// </summary>
    private static bool Unavailable(string what)
    {
        if (!warnedForeignHold)
        {
            warnedForeignHold = true;
            Plugin.Log?.LogWarning(what + " inventory hold unavailable; inventory mutation or transfer admission is deferred.");
        }

        return true;
    }

    /// <summary>
    /// Deaths of other or destroyed players are dropped; the local player's death runs only once
    /// the hold ends, and only if health is still at or below zero and it has not died already.
    /// </summary>
    internal static void DrainDeaths()
    {
        foreach (var player in deferredDeaths.ToArray())
        {
            if (!(bool)player || player != Player.m_localPlayer)
            {
                deferredDeaths.Remove(player);
                continue;
            }
            if (Held(player.GetInventory()))
            {
                continue;
            }
            deferredDeaths.Remove(player);
            if (!player.IsDead() && player.GetHealth() <= 0f)
            {
                player.OnDeath();
            }
        }
    }

    /// <summary>
    /// A chest carries a hold when the marker string is set; an expiry of 0 means it never expires,
    /// otherwise it holds until UTC ticks reach the stored value.
    /// </summary>
    internal static bool ForeignHold(ZNetView? view)
    {
        if (!(bool)view || !view.IsValid())
        {
            return false;
        }
        var zdo = view.GetZDO();
        if (string.IsNullOrEmpty(zdo.GetString("burrow.resource-hold", string.Empty)))
        {
            return false;
        }
        var until = zdo.GetLong("burrow.resource-hold-until", 0L);
        return until == 0L || DateTime.UtcNow.Ticks < until;
    }

    internal static int DeferredRemovals => deferredRemovals.Count;

    /// <summary>
    /// Removals replay in queue order; ones whose inventory is still held stay queued, so index
    /// advances only past them.
    /// </summary>
    internal static void DrainRemovals()
    {
        if (deferredRemovals.Count == 0)
        {
            return;
        }
        var index = 0;
        while (index < deferredRemovals.Count)
        {
            var held = deferredRemovals[index];
            if (Held(held.Inventory))
            {
                index++;
                continue;
            }
            deferredRemovals.RemoveAt(index);
            // Marks replay so the write guard lets the queued call through instead of queueing it
            // again.
            replaying = true;
            try
            {
                held.Method.Invoke(held.Inventory, held.Args);
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning("Burrow: a removal kept during an inventory hold failed when applied: " + (error.InnerException ?? error).GetType().Name);
            }
            finally
            {
                replaying = false;
            }
        }
    }

    /// <summary>
    /// True while any Load on this inventory is running; nested loads are counted in
    /// InventoryLoads.
    /// </summary>
    internal static bool Loading(Inventory? inventory) =>
        inventory is not null && loading.ContainsKey(inventory);

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    [HarmonyPriority(Priority.First)]
    internal static class Death
    {
        /// <summary>
        /// Respects an earlier prefix that already skipped the death.
        /// </summary>
        private static bool Prefix(Player __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            if (__instance != Player.m_localPlayer || !NativeInventoryGuards.Held(__instance.GetInventory()))
            {
                return true;
            }
            deferredDeaths.Add(__instance);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class InventoryLoads
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == "Load");

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance)
        {
            // Depth counts nested Load calls, e.g. two nested loads give 2 and the entry goes away
            // only after both end.
            loading.TryGetValue(__instance, out var depth);
            loading[__instance] = depth + 1;
        }

        /// <summary>
        /// Runs even when Load throws, so the depth never stays raised; the exception is passed on
        /// unchanged.
        /// </summary>
        private static Exception? Finalizer(Inventory __instance, Exception? __exception)
        {
            if (loading.TryGetValue(__instance, out var depth))
            {
                if (depth <= 1)
                {
                    loading.Remove(__instance);
                }
                else
                {
                    loading[__instance] = depth - 1;
                }
            }
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class InventoryWrites
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => InventoryHoldRules.Guarded.Contains(method.Name));

        private static bool Prefix(Inventory __instance, object?[] __args, MethodBase __originalMethod, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            if (replaying)
            {
                return true;
            }
            // The call is guarded if either the target inventory or any inventory argument is
            // held.
            var held = Held(__instance)
                ? __instance : __args.OfType<Inventory>().FirstOrDefault(Held);
            if (held is null)
            {
                return true;
            }
            // Whether the method returns void and whether the target is loading feed the
            // classification.
            var policy = InventoryHoldRules.Classify(__originalMethod.Name,
                __originalMethod is MethodInfo { ReturnType: { } type } && type == typeof(void),
                Loading(__instance));
            if (policy == HeldWrite.PermitInPlace)
            {
                return true;
            }
            if (policy == HeldWrite.DeferRemove)
            {
                // The queue is capped at 256; past that, removals run immediately and a single
                // warning is logged.
                if (deferredRemovals.Count >= 256)
                {
                    if (!warnedDeferLimit)
                    {
                        warnedDeferLimit = true;
                        Plugin.Log?.LogWarning("Burrow: too many removals waiting for an inventory hold; further ones run at once.");
                    }
                    return true;
                }
                // Arguments are cloned so later changes by the caller do not alter the replayed
                // call.
                deferredRemovals.Add((__instance, __originalMethod, (object?[])__args.Clone()));
            }
            // Writes that are neither permitted nor queued are dropped.
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ClaimOwnership))]
    internal static class Ownership
    {
        /// <summary>
        /// Another client's live hold keeps this client from taking over the chest; an existing
        /// owner is unaffected.
        /// </summary>
        private static bool Prefix(ZNetView __instance) =>
            __instance.IsOwner() || !ForeignHold(__instance);
    }

    [HarmonyPatch]
    internal static class ContainerRequests
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name is "RPC_RequestOpen" or "RPC_RequestTakeAll");

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Container __instance) =>
            Applying || !ForeignHold(__instance.m_nview);
    }

    [HarmonyPatch]
    internal static class StorageWrites
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            typeof(Stow.Sorting).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name.StartsWith("Sort", StringComparison.Ordinal))
                .Cast<MethodBase>()
                .Concat(typeof(Shared.ChestWriter).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(method => method.Name is "Take" or "TakeTo" or "Put" or "Move" or "TakeAll" or "StackAll"));

        /// <summary>
        /// Runs first so blocked sort and chest writes never reach other prefixes.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(object?[] __args)
        {
            if (Applying)
            {
                return true;
            }
            var blocked = __args.OfType<Inventory>().Any(Held)
                || __args.OfType<Player>().Any(player => Held(player.GetInventory()))
                || __args.OfType<Container>().Any(chest => Held(chest.GetInventory()) || ForeignHold(chest.m_nview));
            if (blocked)
            {
                // Blocked operations report failure through any Action<bool> argument so callers
                // are not left waiting.
                foreach (var callback in __args.OfType<Action<bool>>())
                {
                    callback(false);
                }
            }
            return !blocked;
        }
    }

    [HarmonyPatch(typeof(ContainerScan), nameof(ContainerScan.IsUsable))]
    internal static class Discovery
    {
        /// <summary>
        /// A held or reserved chest is treated as unusable, so discovery skips it.
        /// </summary>
        private static bool Prefix(Container container) =>
            Applying || container == null || (!Held(container.GetInventory()) && !ForeignHold(container.m_nview));
    }

    [HarmonyPatch(typeof(Reach.StationFeed), nameof(Reach.StationFeed.Wanted))]
    internal static class Feeding
    {
        private static bool Prefix(Humanoid user) =>
            Applying || user == null || !Held(user.GetInventory());
    }

    [HarmonyPatch]
    internal static class PlayerActions
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] types =
            [
                typeof(Player), typeof(Humanoid), typeof(InventoryGui), typeof(StoreGui), typeof(Fireplace),
                typeof(Smelter), typeof(CookingStation), typeof(Fermenter), typeof(ItemStand), typeof(ArmorStand),
                typeof(OfferingBowl),
            ];
            foreach (var type in types)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public
                             | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (new[] { "DropItem", "ConsumeItem", "UseItem", "DoCrafting", "TryPlacePiece", "BuySelectedItem", "SellSelectedItem", "Interact", "OnAddFuel", "OnAddOre", "OnAddItem" }.Contains(method.Name))
                    {
                        // Player.Interact is left out, because only the other types' Interact
                        // methods are meant to be blocked.
                        if (!(type == typeof(Player) && method.Name == "Interact"))
                        {
                            yield return method;
                        }
                    }
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(object __instance, object[] __args)
        {
            if (Applying)
            {
                return true;
            }
            if (__instance is Humanoid knownHuman && Held(knownHuman.GetInventory()))
            {
                return false;
            }
            if (__args.OfType<Humanoid>().Any(human => Held(human.GetInventory()))
                || __args.OfType<Inventory>().Any(Held))
            {
                return false;
            }
            // The inventory and store screens act on the local player, so they are blocked
            // whenever that player's inventory is held.
            return !(__instance is InventoryGui or StoreGui && Player.m_localPlayer
                     && Held(Player.m_localPlayer.GetInventory()));
        }
    }
}
