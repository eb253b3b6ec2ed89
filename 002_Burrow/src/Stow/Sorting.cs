using System;
using System.Collections.Generic;
using System.Linq;
using Burrow.Core;
using Burrow.Shared;
using static Burrow.Core.PackPanelGrid;

namespace Burrow.Stow
{
    /// <summary>
    /// Sorts an inventory: like stacks are merged, then the items are laid out row by row by name,
    /// best quality and fullest stack first. NativeInventoryGuards.StorageWrites guards every
    /// static Sort* method, so each takes the container or player it writes.
    /// </summary>
    public static class Sorting
    {
        /// <summary>
        /// Only the client that owns the chest writes it. Auto-sort passes over another client's
        /// chest quietly; any other sort says that the chest is held.
        /// </summary>
        public static void SortContainer(Container container, bool automatic)
        {
            var inventory = container != null ? container.GetInventory() : null;
            if (inventory == null) return;
            var net = container.m_nview;
            if (net == null || !net.IsValid() || !net.IsOwner())
            {
                if (!automatic) Messages.Center("$burrow_shared_readonly");
                return;
            }
            Arrange(inventory, 0, inventory.GetHeight(), new HashSet<Vector2i>(), item => false);
            ContainerScan.Save(container);
        }

        /// <summary>
        /// The hotbar row, the cells outside the main grid, favourite slots, equipped and favourite
        /// items and items in special slots all stay where they are.
        /// </summary>
        public static void SortPlayer(Player player, bool automatic)
        {
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;
            var rows = Math.Min(inventory.GetHeight(), MainGrid.Rows(player, inventory));
            var kept = new HashSet<Vector2i>(BlockedCells(player, inventory));
            for (var y = 1; y < rows; y++)
                for (var x = 0; x < inventory.GetWidth(); x++)
                    if (Favourites.IsFavouriteSlot(new Vector2i(x, y))) kept.Add(new Vector2i(x, y));
            Arrange(inventory, 1, rows, kept, item => item.m_equipped || player.IsItemEquiped(item) ||
                InSlot(player, inventory, item) || Favourites.IsFavouriteItem(item));
        }

        // Sorts rows top to rows-1, passing over the kept cells and the items that stay.
        static void Arrange(Inventory inventory, int top, int rows, HashSet<Vector2i> kept,
            Func<ItemDrop.ItemData, bool> stays)
        {
            var all = inventory.GetAllItems();
            var moving = all.Where(i => i.m_gridPos.y >= top && i.m_gridPos.y < rows &&
                !kept.Contains(i.m_gridPos) && !stays(i)).ToList();
            foreach (var item in all.Except(moving)) kept.Add(item.m_gridPos);

            // Stacks merge only when the items are the same apart from stack and place.
            var stacks = new List<ItemDrop.ItemData>();
            var keys = new Dictionary<ItemDrop.ItemData, string>();
            foreach (var item in moving)
            {
                var key = keys[item] = ItemCompatibility.Key(item);
                foreach (var stack in stacks)
                    if (key != null && keys[stack] == key && stack.m_stack < stack.m_shared.m_maxStackSize)
                    {
                        var n = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                        stack.m_stack += n;
                        item.m_stack -= n;
                    }
                if (item.m_stack > 0) stacks.Add(item);
                else all.Remove(item);
            }

            // Every item that moves left a free cell, so there are enough of them.
            var cells = new List<Vector2i>();
            for (var y = top; y < rows; y++)
                for (var x = 0; x < inventory.GetWidth(); x++)
                    if (!kept.Contains(new Vector2i(x, y))) cells.Add(new Vector2i(x, y));
            var next = 0;
            foreach (var item in stacks.OrderBy(ItemNames.DisplayName, StringComparer.Ordinal)
                         .ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                         .ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack))
                item.m_gridPos = cells[next++];
            inventory.Changed();
        }
    }
}
