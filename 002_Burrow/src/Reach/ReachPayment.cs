/*
 * Moves missing ingredients for a craft or placement from nearby containers into the player's
 * inventory before the game checks the cost. PrepareCraft and PreparePiece return true to let the
 * game proceed and false to block it. Free, cheat or inactive cases pass through unchanged.
 * Prepare totals the requirements by item name, and Pull tops up each name, first with a local
 * move and then by starting a shared withdrawal that calls the resume when it finishes.
 * TakeFromContainers and Remove take items straight out of claimed containers and save each
 * container they change.
 */
using System;
using System.Collections.Generic;
using Burrow.Core;
using Burrow.Resources;
using UnityEngine;

namespace Burrow.Reach;

/// <summary>
/// Settles a build or craft cost against the network.
/// </summary>
public static class ReachPayment
{
    // A withdrawal that cannot complete suspends the craft rather than
    // cancelling it; the caller resumes once the items arrive.
    enum Pay { Ready, Pending, Failed }

    public static bool PrepareCraft(InventoryGui gui, Player player,
                                    Action resume = null)
    {
        // Non-local players, or a window with no recipe selected, are left to the game.
        if (player == null || player != Player.m_localPlayer || gui.m_craftRecipe == null)
            return true;

        // An upgrade targets the next quality level: upgrading a quality-2 item gives 3, and a
        // fresh craft uses 1.
        var quality = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
        if (!ReachRules.Active(ReachRules.FromQuality(quality)) ||
            player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            return true;
        // A refusal blocks the craft outright instead of letting the game proceed.
        if (NativeInventoryGuards.Refuse(player.GetInventory()))
            return false;

        var recipe = gui.m_craftRecipe;
        var multiplier = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, multiplier))
        {
            NoticeHeldStock(player);
            return false;
        }

        // A single-ingredient recipe has GetAmount pick one item and count, and only that item is
        // pulled, at its own quality. A null item blocks the craft.
        if (recipe.m_requireOnlyOneIngredient)
        {
            recipe.GetAmount(quality, out var need, out var item, multiplier);
            return item != null && Pull(player.GetInventory(), item.m_shared.m_name, need,
                                        item.m_quality, resume) == Pay.Ready;
        }
        // The craft goes ahead only when every ingredient is already in hand. A Pending result
        // blocks it for now, and the resume retries it.
        return Prepare(player, recipe.m_resources, quality, multiplier, resume) == Pay.Ready;
    }

    public static bool PreparePiece(Player player, Piece piece,
                                    Action resume = null)
    {
        if (player == null || player != Player.m_localPlayer || piece == null ||
            !ReachRules.Active(ReachMode.Building) || player.m_noPlacementCost ||
            ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            return true;
        if (NativeInventoryGuards.Refuse(player.GetInventory()))
            return false;

        if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
        {
            NoticeHeldStock(player);
            return false;
        }
        // Pieces have no quality level and no multiplier, so they pass 0 and 1.
        return Prepare(player, piece.m_resources, 0, 1, resume) == Pay.Ready;
    }

    static void NoticeHeldStock(Player player)
    {
        // Stops at the first in-range container that may become usable and whose inventory is
        // held, so the player gets at most one pending notice.
        foreach (var container in ContainerScan.All())
        {
            if (!ContainerScan.MayBecomeUsable(container, ContainerUse.Reach))
                continue;
            if (Vector3.Distance(player.transform.position, container.transform.position) >
                ReachRules.RangeFor(container))
                continue;
            if (!NativeInventoryGuards.Held(container.GetInventory()))
                continue;

            NativeInventoryGuards.NotifyPending();
            return;
        }
    }

    static Pay Prepare(Player player, Piece.Requirement[] requirements, int quality,
                       int multiplier, Action resume)
    {
        // Settle each ingredient once, not once per requirement slot: the
        // same material is often named in several of them.
        var needs = new Dictionary<string, int>();
        var crafting = player.GetCurrentCraftingStation();
        foreach (var req in requirements)
        {
            if (Requirements.Skipped(crafting, req))
                continue;
            // checked makes an overflowing product throw instead of wrapping; 5 per craft times 3
            // gives 15.
            var amount = checked(req.GetAmount(quality) * multiplier);
            if (amount <= 0)
                continue;
            var name = Requirements.Name(req);
            needs.TryGetValue(name, out var have);
            // Two slots asking for 4 and 6 of the same name become a single need of 10.
            needs[name] = checked(have + amount);
        }

        // Every ingredient is pulled, not only up to the first one short;
        // only the first pending one gets the resume.
        var outcome = Pay.Ready;
        foreach (var need in needs)
        {
            var pulled = Pull(player.GetInventory(), need.Key, need.Value, -1,
                              outcome == Pay.Pending ? null : resume);
            if (pulled == Pay.Failed)
                return Pay.Failed;
            if (pulled == Pay.Pending)
                outcome = Pay.Pending;
        }
        return outcome;
    }

    static Pay Pull(Inventory inventory, string name, int amount, int quality, Action resume)
    {
        // Needing 10 while holding 3 gives a shortfall of 7.
        var shortfall = amount - inventory.CountItems(name, quality);
        if (shortfall <= 0)
            return Pay.Ready;

        bool LocalMatch(ItemDrop.ItemData item) =>
            ReachCount.Matches(item, name, quality, true);
        if (ReachPull.Move(inventory, LocalMatch, shortfall) > 0)
            ReachFlash.Mark(name);
        // Recounts after the local move, because that move may have covered only part of the
        // shortfall.
        shortfall = amount - inventory.CountItems(name, quality);
        if (shortfall <= 0)
            return Pay.Ready;

        // Another withdrawal is already walking the containers.
        if (ReachShared.Busy)
            return Pay.Pending;

        // If no withdrawal can be started, the cost cannot be met and the result is Failed.
        return ReachShared.Begin(LocalMatch, shortfall, resume) ? Pay.Pending : Pay.Failed;
    }

    public static int TakeFromContainers(string name, int amount, int quality,
                                         bool worldLevel)
    {
        var remaining = amount;
        // The result is the amount actually taken, which can be less than asked when the
        // containers run short.
        foreach (var container in ReachCount.Containers())
        {
            if (remaining <= 0) break;
            if (ReachCount.CountIn(container, name, quality, worldLevel) <= 0) continue;
            // Containers with no match, or that cannot be claimed, are passed over before any
            // removal.
            if (!ContainerScan.Claim(container)) continue;

            var taken = Remove(container, name, remaining, quality, worldLevel);
            if (taken > 0) ContainerScan.Save(container);
            remaining -= taken;
        }
        return amount - remaining;
    }

    static int Remove(Container container, string name, int amount, int quality,
                      bool worldLevel)
    {
        var rule = ReachRules.RuleFor(container);
        var inventory = container.GetInventory();
        int taken = 0;
        // Walks a copy of the item list, so removing items does not disturb the list being looped
        // over.
        foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (taken >= amount) break;
            if (!ReachCount.Matches(item, name, quality, worldLevel)) continue;
            // The container's own rule can hold back items that would otherwise match.
            if (!rule.Accepts(item)) continue;

            // A stack of 20 with 7 still needed gives up 7; taken rises only when the removal
            // succeeds.
            var stack = Math.Min(item.m_stack, amount - taken);
            if (inventory.RemoveItem(item, stack)) taken += stack;
        }
        return taken;
    }
}
