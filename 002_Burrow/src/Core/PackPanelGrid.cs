using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Contracts;

namespace Burrow.Core;

/// <summary>
/// The player's inventory as a layout add-on arranges it. With the inventory owner's grid, its
/// columns and rows are the main grid and the cells beside it within those rows are blocked;
/// without one the whole inventory is the main grid. Only the local player's inventory is laid out
/// here.
/// </summary>
public static class PackPanelGrid
{
    public static class MainGrid
    {
        public static int Rows(Player player, Inventory inventory)
            => Grid(player, out InventoryLayout grid) ? Math.Min(grid.Rows, inventory.GetHeight()) : inventory.GetHeight();
    }

    public static IEnumerable<Vector2i> BlockedCells(Player player, Inventory inventory)
    {
        if (!Grid(player, out InventoryLayout grid))
        {
            yield break;
        }

        for (int y = 0; y < Math.Min(grid.Rows, inventory.GetHeight()); y++)
        {
            for (int x = Math.Max(0, grid.Columns); x < inventory.GetWidth(); x++)
            {
                yield return new Vector2i(x, y);
            }
        }
    }

    /// <summary>
    /// The item sits in a special slot: below the main grid, in a blocked cell, or, while the
    /// inventory is laid out, on the key ring.
    /// </summary>
    public static bool InSlot(Player player, Inventory inventory, ItemDrop.ItemData item)
        => item.m_gridPos.y >= MainGrid.Rows(player, inventory) || BlockedCells(player, inventory).Contains(item.m_gridPos)
            || (player == Player.m_localPlayer && PackPanelLink.LaysOutInventory && PackPanelLink.TryKeyRing(out _, out IReadOnlyCollection<string> keys)
                && keys.Contains(ItemNames.PrefabName(item), StringComparer.OrdinalIgnoreCase));

    private static bool Grid(Player player, out InventoryLayout grid)
    {
        grid = default;
        return player == Player.m_localPlayer && PackPanelLink.TryOwnerGrid(out grid);
    }
}

/// <summary>
/// Key ring items stack as the ring says: while there is a ring, each listed key stacks up to its
/// stack size; a key no longer listed gets its own size back.
/// </summary>
public static class PackPanelKeys
{
    // The size each changed key had before.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> own = new Dictionary<ItemDrop.ItemData.SharedData, int>();
    private static float next;

    public static void Tick(float now)
    {
        // The ring lives in another add-on's settings, so it is read once a second.
        if (now < next || ObjectDB.instance == null)
        {
            return;
        }

        next = now + 1f;
        HashSet<ItemDrop.ItemData.SharedData> keys = new HashSet<ItemDrop.ItemData.SharedData>();
        if (PackPanelLink.TryKeyRing(out int stack, out IReadOnlyCollection<string> items) && stack >= 1)
        {
            foreach (string name in items)
            {
                UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (!own.ContainsKey(shared))
                {
                    own[shared] = shared.m_maxStackSize;
                }

                shared.m_maxStackSize = stack;
                keys.Add(shared);
            }
        }

        foreach (KeyValuePair<ItemDrop.ItemData.SharedData, int> pair in own.Where(p => !keys.Contains(p.Key)).ToArray())
        {
            pair.Key.m_maxStackSize = pair.Value;
            own.Remove(pair.Key);
        }
    }
}
