using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burrow.Core;
using Burrow.Integration;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Reach;

/// <summary>The containers in reach of the local player and what they hold.</summary>
public static class ReachCount
{
    /// <summary>
    /// Counts as Inventory.CountItems(name, quality) does: the shared name, the quality unless it
    /// is -1, and with worldLevel no item below the world's level.
    /// </summary>
    public static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item != null && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

    // The containers reach takes from directly.
    public static IEnumerable<Container> Containers() =>
        InReach().Where(c => ContainerScan.IsUsable(c, ContainerUse.Reach));

    // Only what the container's rule gives counts.
    public static int CountIn(Container container, string name, int quality, bool worldLevel)
    {
        var rule = ReachRules.RuleFor(container);
        return container.GetInventory().GetAllItems()
            .Where(item => Matches(item, name, quality, worldLevel) && rule.Accepts(item)).Sum(item => item.m_stack);
    }

    /// <summary>
    /// Shared chests in reach that another client owns and reach cannot use directly: ReachShared
    /// takes from them through the shared chest writes.
    /// </summary>
    public static IEnumerable<Container> SharedSnapshots() =>
        InReach().Where(c => ContainerScan.MayBecomeUsable(c, ContainerUse.Reach) && !c.m_nview.IsOwner() &&
            MultiUserChestYield.ModeFor(c) == SharedMode.Full && !ContainerScan.IsUsable(c, ContainerUse.Reach));

    // Each container within its own range of the local player.
    static IEnumerable<Container> InReach()
    {
        var player = Player.m_localPlayer;
        return player == null ? Enumerable.Empty<Container>() : ContainerScan.All().Where(c => c != null &&
            Vector3.Distance(player.transform.position, c.transform.position) <= ReachRules.RangeFor(c));
    }
}

/// <summary>
/// While the local player's HaveRequirements runs, the player's inventory counts the containers in
/// reach as well. A cost they cover together is met, and ReachPayment pulls the short part before
/// the game spends it.
/// </summary>
[HarmonyPatch]
static class ReachStock
{
    static Inventory counted;

    static IEnumerable<MethodBase> TargetMethods() =>
        typeof(Player).GetMethods().Where(m => m.Name == nameof(Player.HaveRequirements));

    // A recipe's third argument is its quality; a piece is a build.
    static void Prefix(Player __instance, object[] __args)
    {
        var mode = __args[0] is Recipe ? ReachRules.FromQuality((int)__args[2]) : ReachMode.Building;
        if (__instance == Player.m_localPlayer && ReachRules.Active(mode))
            counted = __instance.GetInventory();
    }

    static void Finalizer() => counted = null;

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    static class Count
    {
        static void Postfix(Inventory __instance, string __0, int __1, ref int __result)
        {
            if (__instance != counted) return;
            foreach (var container in ReachCount.Containers().Concat(ReachCount.SharedSnapshots()))
                __result += ReachCount.CountIn(container, __0, __1, true);
        }
    }
}
