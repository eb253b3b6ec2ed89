using System;
using System.Collections.Generic;
using System.Linq;
using Burrow.Shared;

namespace Burrow.Reach;

/// <summary>
/// Takes a shortfall from the shared chests in reach that another client owns, one take at a time
/// through the shared chest writes. Busy while it walks the chests.
/// </summary>
public static class ReachShared
{
    static Func<ItemDrop.ItemData, bool> match;
    static Action resume;
    static int target;
    // Each chest slot is asked for once per withdrawal.
    static readonly HashSet<(Container, Vector2i)> tried = new();

    public static bool Busy => match != null;

    /// <summary>
    /// Starts taking amount more of the matching items. False when it cannot start: another
    /// withdrawal runs, or no shared chest in reach holds the item. resume runs once the items have
    /// arrived, and not at all when the chests run out first.
    /// </summary>
    public static bool Begin(Func<ItemDrop.ItemData, bool> match, int amount, Action resume)
    {
        var player = Player.m_localPlayer;
        if (Busy || player == null || amount <= 0) return false;
        ReachShared.match = match;
        ReachShared.resume = resume;
        target = Have(player) + amount;
        tried.Clear();
        return Next(player);
    }

    static int Have(Player player) => player.GetInventory().GetAllItems().Where(match).Sum(item => item.m_stack);

    static bool Next(Player player)
    {
        var left = player == null ? 0 : target - Have(player);
        if (left > 0)
            foreach (var container in ReachCount.SharedSnapshots())
            {
                var rule = ReachRules.RuleFor(container);
                foreach (var item in container.GetInventory().GetAllItems())
                    if (match(item) && rule.Accepts(item) && tried.Add((container, item.m_gridPos)))
                    {
                        // Once this take has settled or failed, the next one starts or the walk ends.
                        ChestWriter.Take(container, item, Math.Min(item.m_stack, left), _ => Next(Player.m_localPlayer));
                        return true;
                    }
            }
        // Cleared before the resume, which may start a new withdrawal.
        var arrived = player != null && left <= 0 ? resume : null;
        match = null;
        resume = null;
        arrived?.Invoke();
        return false;
    }
}
