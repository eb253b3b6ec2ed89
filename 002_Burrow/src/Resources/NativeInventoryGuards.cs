/*
 * Guards native inventory actions while an inventory is held, either by Burrow's own resource or
 * transfer locks or by one foreign hold capability taken from the capability registry. Harmony
 * prefixes on players, GUIs, stations, containers, Burrow's sorter and ChestWriter ask Held and
 * then let the call run, refuse it, or route it through ChestWriter. Writes that
 * InventoryHoldRules classifies as Defer are queued with copied arguments, and local deaths are
 * held back. DrainRemovals and DrainDeaths replay them once nothing they touch is held. Applying
 * lets Burrow's own writes bypass every guard, and Load calls are bracketed so classification can
 * tell when an inventory is loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burrow.Core;
using Burrow.Shared;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Resources
{
    using Version = System.Version;
    /// <summary>Native inventory mutation guard.</summary>
    internal static class NativeInventoryGuards
    {
        /// <summary>
        /// While true, Held reports false and the guards below let calls through.
        /// </summary>
        internal static bool Applying;
        /// <summary>
        /// NotifyPending shows its centre message only when this throttle admits the current
        /// realtime.
        /// </summary>
        private static readonly ZalraRia.Burrow.RecoveryThrottle notices =
            new ZalraRia.Burrow.RecoveryThrottle(5d);
        private static bool warnedForeignHold;
        private static bool replaying;
        /// <summary>
        /// HoldIds, HoldOwners and HoldNames are parallel arrays indexed together; holds and
        /// holdInvalid are sized to match, and slot WildbloodHold is the only entry.
        /// </summary>
        private static readonly string[] HoldIds =
        {
            "cyribex.wildblood.inventory_hold"
        };
        private static readonly string[] HoldOwners =
        {
            "com.cyribex.wildblood"
        };
        private static readonly string[] HoldNames = { "wildblood" };
        private const int WildbloodHold = 0;
        private static readonly Func<object, bool>[] holds = new Func<object, bool>[1];
        private static readonly bool[] holdInvalid = new bool[1];
        private static CapabilityRegistry holdRegistry;
        /// <summary>
        /// With the registry still null, the first ResolveHolds call never matches this cache and
        /// always resolves.
        /// </summary>
        private static int holdGeneration = -1;
        private static readonly FeatureLink wildbloodRunning =
            new FeatureLink(FeatureOwnerContract.Id("elite_creatures"));

        /// <summary>
        /// Resolution is cached per registry instance and Generation, so a registry change re-reads
        /// the providers.
        /// </summary>
        private static void ResolveHolds(CapabilityRegistry capabilities)
        {
            if (ReferenceEquals(capabilities, holdRegistry) &&
                capabilities.Generation == holdGeneration) return;
            holdRegistry = capabilities;
            holdGeneration = capabilities.Generation;
            for (int i = 0; i < HoldIds.Length; i++)
            {
                holds[i] = null;
                holdInvalid[i] = false;
                try
                {
                    var providers = capabilities.Providers(HoldIds[i]);
                    // No provider leaves the slot empty and not invalid, which
                    // ForeignInventoryHeld treats as no hold except during admission while the
                    // owning feature is known not to be running.
                    if (providers.Count == 0) continue;
                    // Several providers, the wrong owner, failed negotiation at version 1.0 or a
                    // null delegate mark the slot invalid. Any exception does the same, and an
                    // invalid slot is treated as held.
                    if (providers.Count != 1 ||
                        providers[0].Owner != HoldOwners[i] ||
                        !capabilities.TryResolve(HoldIds[i], new Version(1, 0),
                            out Func<object, bool> hold) || hold == null)
                        holdInvalid[i] = true;
                    else holds[i] = hold;
                }
                catch { holdInvalid[i] = true; }
            }
        }

        /// <summary>Feature-owned, version-negotiated inventory hold from the single live provider.</summary>
        internal static bool ForeignInventoryHeld(
            Inventory inventory, bool admission = false)
        {
            // Without a ready Crucible plugin, nothing counts as foreign-held.
            if (inventory == null || !ZalraRia.Cyribex.Crucible.Plugin.IsReady) return false;
            CapabilityRegistry capabilities;
            try
            {
                capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
                ResolveHolds(capabilities);
            }
            catch { return Unavailable("foreign"); }
            for (int i = 0; i < HoldIds.Length; i++)
            {
                Func<object, bool> hold = holds[i];
                if (hold != null)
                {
                    try
                    {
                        // A hold that throws is also treated as held, through Unavailable.
                        if (hold(inventory)) return true;
                    }
                    catch { return Unavailable(HoldNames[i]); }
                }
                else
                {
                    if (holdInvalid[i]) return Unavailable(HoldNames[i]);
                    // Without a Wildblood hold, only admission is refused, and
                    // only while the owning feature is known not to be running.
                    if (i == WildbloodHold && admission &&
                        wildbloodRunning.TryOwned(capabilities, out bool running) &&
                        !running) return Unavailable(HoldNames[i]);
                }
            }
            // Reached only when every slot either reported not held or was empty with admission
            // not refused.
            return false;
        }

        /// <summary>
        /// Logs only on its first use in the process and always returns true, so callers defer the
        /// mutation.
        /// </summary>
        private static bool Unavailable(string what)
        {
            if (!warnedForeignHold)
            {
                warnedForeignHold = true;
                Plugin.Log?.LogWarning(
                    $"{what} inventory hold unavailable; inventory mutation or transfer admission is deferred.");
            }
            return true;
        }
        /// <summary>
        /// Held plus a throttled on-screen notice; used by PlayerActions.
        /// </summary>
        internal static bool Refuse(Inventory inventory)
        {
            bool held = Held(inventory);
            if (held) NotifyPending();
            return held;
        }
        internal static void NotifyPending()
        {
            if (!notices.TryEnter(Time.realtimeSinceStartupAsDouble)) return;
            Messages.Center(
                Burrow.Integration.StowRowYield.Text("recovery_pending"));
        }
        /// <summary>
        /// Takes object so it can be handed values of any type; only an Inventory locked by the
        /// Resources or Transfers service counts, and a missing plugin or service gives false.
        /// </summary>
        internal static bool OwnHeld(object value)
        {
            return value is Inventory inventory && ((Plugin.Instance?.Resources?.IsLocked(inventory)) == true ||
                   (Plugin.Instance?.Transfers?.IsLocked(inventory)) == true);
        }
        internal static bool Held(Inventory inventory)
        {
            return Held(inventory, false);
        }
        /// <summary>
        /// Own locks are checked before the foreign hold, so the foreign capability is not called
        /// when Burrow already holds the inventory.
        /// </summary>
        internal static bool Held(Inventory inventory, bool admission)
        {
            return !Applying && (OwnHeld(inventory) ||
                                 ForeignInventoryHeld(inventory, admission));
        }

        // Local deaths held back while the player's inventory is held.
        private static readonly HashSet<Player> deferredDeaths =
            new HashSet<Player>();

        /// <summary>Replays a held-back local death once its inventory is free.</summary>
        internal static void DrainDeaths()
        {
            // Players that are destroyed or no longer the local player are dropped without replay.
            if (deferredDeaths.Count == 0) return;
            foreach (Player player in deferredDeaths.ToArray())
            {
                if (!player || player != Player.m_localPlayer)
                {
                    deferredDeaths.Remove(player);
                }
                else if (!Held(player.GetInventory()))
                {
                    deferredDeaths.Remove(player);
                    // OnDeath is replayed only if the player is not already dead and health is
                    // still at or below zero; the Death prefix then lets it run because the
                    // inventory is no longer held.
                    if (!player.IsDead() && player.GetHealth() <= 0f) player.OnDeath();
                }
            }
        }

        /// <summary>Whether a chest carries a live resource-hold marker.</summary>
        internal static bool ForeignHold(ZNetView view)
        {
            // A non-empty marker string means a hold. An until of zero never expires; otherwise
            // the hold lasts while UtcNow ticks are below it.
            if (!view || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            if (string.IsNullOrEmpty(zdo.GetString("burrow.resource-hold", ""))) return false;
            long until = zdo.GetLong("burrow.resource-hold-until", 0L);
            return until == 0L || DateTime.UtcNow.Ticks < until;
        }

        /// <summary>The number of native removals waiting for a hold to clear.</summary>
        internal static int DeferredRemovals => deferredRemovals.Count;

        /// <summary>
        /// Each entry keeps the target, the original method and a copy of the argument array, to be
        /// invoked again by DrainRemovals.
        /// </summary>
        private static readonly List<(Inventory inventory, MethodBase method, object[] args)>
            deferredRemovals = new List<(Inventory, MethodBase, object[])>();

        /// <summary>Applies every native removal a hold kept waiting, once it is gone.</summary>
        internal static void DrainRemovals()
        {
            if (deferredRemovals.Count == 0) return;
            // An entry is removed before it is invoked, so a throwing removal is not replayed
            // again. The index advances only past entries whose target or an Inventory argument is
            // still held.
            for (int i = 0; i < deferredRemovals.Count;)
            {
                var (inventory, method, args) = deferredRemovals[i];
                // For example, with a queue of a held entry A and a free entry B, A is skipped
                // with the index moved on, B is removed and invoked, and A stays queued.
                if (Held(inventory) || Array.Exists(args, arg => arg is Inventory other && Held(other))) { i++; continue; }
                deferredRemovals.RemoveAt(i);
                // Lets InventoryWrites pass the replayed call straight through instead of queueing
                // it again.
                replaying = true;
                try { method.Invoke(inventory, args); }
                catch (Exception ex)
                {
                    // Reflection wraps the removal's own exception, so the inner exception's type
                    // is logged when there is one.
                    Plugin.Log?.LogWarning(
                        $"Burrow: a removal kept during an inventory hold failed when applied: {(ex.InnerException ?? ex).GetType().Name}");
                }
                finally { replaying = false; }
            }
        }
        private static bool warnedDeferLimit;

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        internal static class Death
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance, bool __runOriginal)
            {
                // An earlier prefix already skipped the original, and this keeps it skipped.
                if (!__runOriginal) return false;
                if (__instance != Player.m_localPlayer ||
                    !Held(__instance.GetInventory())) return true;
                // The set keeps one pending death per player however often OnDeath is called;
                // DrainDeaths replays it.
                deferredDeaths.Add(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        internal static class PickupWait
        {
            // Native object adoption must not shorten an inventory transaction.
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(
                Humanoid __instance, ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (__instance == null || __instance != Player.m_localPlayer ||
                    !Held(__instance.GetInventory())) return true;
                // Reports the pickup as failed, so the item stays in the world while the local
                // inventory is held.
                __result = false;
                return false;
            }
        }

        // Bracket, not prefix: a throw from Load would otherwise leave the
        // loading marker behind.
        [HarmonyPatch]
        internal static class InventoryLoads
        {
            /// <summary>
            /// Patches every Load overload declared or inherited on Inventory.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                            BindingFlags.NonPublic).Where(m => m.Name == nameof(Inventory.Load));

            // Nested native Load calls are counted.
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Inventory __instance)
            {
                // A missing entry gives depth zero, so the first Load records one.
                loading.TryGetValue(__instance, out int depth);
                loading[__instance] = depth + 1;
            }

            /// <summary>
            /// Finalizers run whether or not Load throws; returning the exception unchanged lets it
            /// propagate after the depth is restored.
            /// </summary>
            private static Exception Finalizer(Inventory __instance, Exception __exception)
            {
                if (loading.TryGetValue(__instance, out int depth))
                {
                    if (depth <= 1) loading.Remove(__instance);
                    else loading[__instance] = depth - 1;
                }
                return __exception;
            }
        }
        private static readonly Dictionary<Inventory, int> loading =
            new Dictionary<Inventory, int>();

        [HarmonyPatch]
        internal static class InventoryWrites
        {
            // Writes to a held inventory are allowed, refused or queued for
            // DrainRemovals, as InventoryHoldRules classifies them.
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                            BindingFlags.NonPublic)
                    .Where(m => InventoryHoldRules.Guarded.Contains(m.Name));
            /// <summary>
            /// Nothing is affected unless the target itself or an Inventory argument is held; the
            /// first held one found decides.
            /// </summary>
            private static bool Prefix(
                Inventory __instance, object[] __args, MethodBase __originalMethod, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (replaying) return true;
                Inventory affected = null;
                if (Held(__instance)) affected = __instance;
                if (affected == null)
                {
                    foreach (var arg in __args)
                    {
                        if (arg is Inventory inventory && Held(inventory))
                        {
                            affected = inventory;
                            break;
                        }
                    }
                }
                if (ReferenceEquals(affected, null)) return true;
                string name = __originalMethod.Name;
                // Classification uses the method name, whether it returns void, and whether the
                // target is inside its own Load.
                HeldWrite write = InventoryHoldRules.Classify(
                    name, __originalMethod is MethodInfo info && info.ReturnType == typeof(void),
                    Loading(__instance));
                if (write == HeldWrite.Allow) return true;
                if (write == HeldWrite.Defer)
                {
                    // Beyond MaxDeferred queued entries the call runs immediately, with a single
                    // warning for the whole process.
                    if (deferredRemovals.Count >= InventoryHoldRules.MaxDeferred)
                    {
                        if (!warnedDeferLimit)
                        {
                            warnedDeferLimit = true;
                            Plugin.Log?.LogWarning(
                                "Burrow: too many removals waiting for an inventory hold; further ones run at once.");
                        }
                        return true;
                    }
                    deferredRemovals.Add((__instance, __originalMethod, (object[])__args.Clone()));
                }
                // Both Defer and any refusing class skip the original method.
                return false;
            }
        }

        /// <summary>True while an inventory is inside its own native Load body.</summary>
        internal static bool Loading(Inventory inventory) =>
            inventory != null && loading.ContainsKey(inventory);

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        internal static class DropWait
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
                ItemDrop.ItemData item, ref int amount, Vector2i pos,
                ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // A drop of an item no longer in its source inventory is refused whether or not
                // anything is held.
                if (fromInventory != null && item != null && !fromInventory.ContainsItem(item))
                {
                    __result = false;
                    return false;
                }
                if (Applying || (!Held(__instance.GetInventory()) && !Held(fromInventory))) return true;
                Player player = Player.m_localPlayer;
                var grid = InventoryGui.instance?.m_currentContainer;
                // A drag from the open container into the local player's inventory is handed to
                // ChestWriter.TakeTo. The ref amount is zeroed and the drop reported as done.
                if (player && grid && ReferenceEquals(fromInventory, grid.GetInventory()) &&
                    ReferenceEquals(__instance.GetInventory(), player.GetInventory()))
                {
                    int taken = amount;
                    amount = 0;
                    ChestWriter.TakeTo(grid, item, taken, pos);
                    __result = true;
                    return false;
                }
                // Every other drag that touches a held inventory is refused.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        internal static class TakeWait
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(InventoryGui __instance,
                InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                Player player = Player.m_localPlayer;
                Container container = __instance.m_currentContainer;
                // Only a move-click on a non-quest item in the open container's own grid, with
                // nothing being dragged, no shared view and either side held, is rerouted.
                if (!player || !container || __instance.m_dragGo != null ||
                    item == null || item.m_shared.m_questItem ||
                    mod != InventoryGrid.Modifier.Move ||
                    !ReferenceEquals(grid.GetInventory(), container.GetInventory()) ||
                    Burrow.Shared.SharedState.IsViewing(container) ||
                    (!Held(player.GetInventory()) && !Held(container.GetInventory()))) return true;
                // The whole stack goes through ChestWriter.Take, which is itself one of the
                // StorageWrites targets.
                ChestWriter.Take(container, item, item.m_stack);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        internal static class TakeAllWait
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(InventoryGui __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                Player player = Player.m_localPlayer;
                Container container = __instance.m_currentContainer;
                if (!player || !container ||
                    Burrow.Shared.SharedState.IsViewing(container) ||
                    (!Held(player.GetInventory()) && !Held(container.GetInventory()))) return true;
                // Clears any drag before the take-all so no dragged item is left pointing into the
                // container.
                __instance.SetupDragItem(null, null, 1);
                ChestWriter.TakeAll(container);
                return false;
            }
        }

        // A foreign resource hold keeps non-owners from claiming the chest.
        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ClaimOwnership))]
        internal static class Ownership
        {
            /// <summary>
            /// The current owner may always reclaim; other peers are blocked only while the chest's
            /// resource-hold marker is live.
            /// </summary>
            private static bool Prefix(ZNetView __instance) =>
                __instance.IsOwner() || !ForeignHold(__instance);
        }
        [HarmonyPatch]
        internal static class PlayerActions
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only methods declared on these types are patched; Player.Interact is excluded,
                // though Humanoid and station Interact methods are not.
                Type[] types =
                {
                    typeof(Player), typeof(Humanoid), typeof(InventoryGui), typeof(StoreGui),
                    typeof(Fireplace), typeof(Smelter), typeof(CookingStation),
                    typeof(Fermenter), typeof(ItemStand), typeof(ArmorStand), typeof(OfferingBowl)
                };
                string[] actions = { "DropItem", "ConsumeItem", "UseItem", "DoCrafting", "TryPlacePiece",
                    "BuySelectedItem", "SellSelectedItem", "Interact", "OnAddFuel", "OnAddOre",
                    "OnAddItem" };
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                                                  BindingFlags.NonPublic |
                                                                  BindingFlags.DeclaredOnly))
                        if (actions.Contains(method.Name) &&
                            !(type == typeof(Player) && method.Name == nameof(Player.Interact)))
                            yield return method;
            }

            [HarmonyPriority(Priority.First)]
            private static bool Prefix(object __instance, object[] __args)
            {
                if (Applying) return true;
                // The acting humanoid's own inventory is checked first, then any Humanoid or
                // Inventory arguments.
                if (__instance is Humanoid humanoid && Refuse(humanoid.GetInventory())) return false;
                if (__args.OfType<Humanoid>().Any(h => Refuse(h.GetInventory())) ||
                    __args.OfType<Inventory>().Any(Refuse)) return false;
                // GUI and store actions are tied to the local player's inventory, since their
                // instance is not a humanoid.
                if ((__instance is InventoryGui || __instance is StoreGui) && Player.m_localPlayer &&
                    Refuse(Player.m_localPlayer.GetInventory())) return false;
                return true;
            }
        }

        // Open and take-all requests are refused while a foreign hold is live.
        [HarmonyPatch]
        internal static class ContainerRequests
        {
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic).Where(m =>
                        m.Name == nameof(Container.RPC_RequestOpen) || m.Name == nameof(Container.RPC_RequestTakeAll));
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container __instance) =>
                Applying || !ForeignHold(__instance.m_nview);
        }

        [HarmonyPatch]
        internal static class StorageWrites
        {
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(Burrow.Stow.Sorting).GetMethods(BindingFlags.Static | BindingFlags.Public |
                                                       BindingFlags.NonPublic)
                    .Where(m => m.Name.StartsWith("Sort", StringComparison.Ordinal))
                    .Cast<MethodBase>()
                    .Concat(typeof(ChestWriter).GetMethods(BindingFlags.Static | BindingFlags.Public |
                                                           BindingFlags.NonPublic)
                        .Where(m => new[] { nameof(ChestWriter.Take), nameof(ChestWriter.TakeTo),
                            nameof(ChestWriter.Put), nameof(ChestWriter.Move),
                            nameof(ChestWriter.TakeAll), nameof(ChestWriter.StackAll) }
                            .Contains(m.Name)));

            [HarmonyPriority(Priority.First)]
            private static bool Prefix(object[] __args)
            {
                if (Applying) return true;
                // Container arguments are checked only when no Inventory or Player argument is
                // held, so a single notice covers either case.
                bool resourceHeld = __args.OfType<Inventory>().Any(Held) ||
                                    __args.OfType<Player>().Any(
                    p => Held(p.GetInventory()));
                bool containerForeign = !resourceHeld && __args.OfType<Container>()
                    .Any(c => Held(c.GetInventory()) || ForeignHold(c.m_nview));
                bool busy = resourceHeld || containerForeign;
                if (busy) NotifyPending();
                if (busy)
                    foreach (Action<bool> completion in __args.OfType<Action<bool>>())
                        completion(false);
                return !busy;
            }
        }

        [HarmonyPatch(typeof(Burrow.Core.ContainerScan), nameof(Burrow.Core.ContainerScan.IsUsable))]
        internal static class Discovery
        {
            /// <summary>
            /// Skipping the original makes IsUsable give its default, so held or foreign-held
            /// containers drop out of the scan.
            /// </summary>
            private static bool Prefix(Container container) =>
                Applying || container == null ||
                (!Held(container.GetInventory()) && !ForeignHold(container.m_nview));
        }

        [HarmonyPatch(typeof(Burrow.Reach.StationFeed), nameof(Burrow.Reach.StationFeed.Wanted))]
        internal static class Feeding
        {
            /// <summary>
            /// Station feeding is skipped for a user whose inventory is held; a null user passes
            /// through.
            /// </summary>
            private static bool Prefix(Humanoid user) =>
                Applying || user == null || !Held(user.GetInventory());
        }
    }
}
