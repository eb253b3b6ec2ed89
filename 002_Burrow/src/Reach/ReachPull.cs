using System;
using System.Collections.Generic;
using System.Globalization;
using Burrow.Core;

namespace Burrow.Reach;

/// <summary>Moves stock from the containers in reach into an inventory.</summary>
public static class ReachPull
{
    /// <summary>
    /// Moves up to amount of the matching items, container by container, and returns how many
    /// moved. It may move fewer: a container that cannot be claimed is passed over, and what does
    /// not fit stays in the container.
    /// </summary>
    public static int Move(Inventory into, Func<ItemDrop.ItemData, bool> match, int amount)
    {
        var moved = 0;
        foreach (var container in ReachCount.Containers())
        {
            if (moved >= amount) break;
            if (!ContainerScan.Claim(container)) continue;
            var rule = ReachRules.RuleFor(container);
            var inventory = container.GetInventory();
            var taken = 0;
            // A copy, because RemoveItem changes the inventory during the loop.
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (moved + taken >= amount) break;
                if (!match(item) || !rule.Accepts(item)) continue;
                var part = item.Clone();
                part.m_stack = Math.Min(item.m_stack, amount - moved - taken);
                var wanted = part.m_stack;
                // Only a removal that succeeds is moved; what does not fit goes back.
                if (!inventory.RemoveItem(item, wanted)) continue;
                var left = into.AddItem(part) ? 0 : part.m_stack;
                if (left > 0) inventory.AddItem(part);
                taken += wanted - left;
                // The inventory is full.
                if (left > 0) break;
            }
            if (taken > 0) ContainerScan.Save(container);
            moved += taken;
        }
        return moved;
    }
}

/// <summary>Tells the player that an ingredient came from the containers in reach.</summary>
public static class ReachFlash
{
    static readonly string Pulled = Language.Add("burrow_reach_pulled", "{0} taken from the containers in reach.");

    public static void Mark(string itemName) =>
        Messages.TopLeft(string.Format(Language.Localize(Pulled), itemName));
}

/// <summary>Shows how a container links to the player's crafting and building.</summary>
public static class ReachLinks
{
    static readonly string Linked = Language.Add("burrow_reach_links", "{0} pays crafting and building within {1} m.");

    public static void Show(Container container) =>
        Messages.TopLeft(string.Format(Language.Localize(Linked), container.m_name,
            ReachRules.RangeFor(container).ToString("0", CultureInfo.InvariantCulture)));
}
