using System;
using System.Collections.Generic;
using System.Linq;
using Burrow.Core;
using Burrow.Integration;

namespace Burrow.Shared
{
    /// <summary>
    /// The player's side of the shared chest writes. Each one goes out as a durable transfer that
    /// the chest's owner applies; the items come back to the player through the transfer's
    /// settlement. A done callback hears true once the transfer is granted and settled, false when
    /// it is refused or not sent.
    /// </summary>
    public static class ChestWriter
    {
        /// <summary>Takes amount of the chest's item into the player's inventory, wherever it fits.</summary>
        public static void Take(Container chest, ItemDrop.ItemData item, int amount, Action<bool> done = null)
        {
            Taking(chest, item, amount, null, done);
        }

        /// <summary>Takes amount of the chest's item, aimed at the player's slot.</summary>
        public static void TakeTo(Container chest, ItemDrop.ItemData item, int amount, Vector2i slot, Action<bool> done = null)
        {
            Taking(chest, item, amount, slot, done);
        }

        /// <summary>Takes every chest stack, each as far as the player's inventory has room for it.</summary>
        public static void TakeAll(Container chest, Action<bool> done = null)
        {
            Player player = Player.m_localPlayer;
            InventoryFit fit = player ? new InventoryFit(player.GetInventory()) : null;
            List<(ItemDrop.ItemData Item, int Count)> wanted = chest.GetInventory().GetAllItems()
                .Select(item => (Item: item, Count: fit?.Reserve(item, item.m_stack) ?? 0)).Where(entry => entry.Count > 0).ToList();
            // Nothing fits: nothing is asked for.
            if (wanted.Count == 0)
            {
                done?.Invoke(false);
                return;
            }
            Send(chest, "Burrow_TakeAll", ChestOps.NoSlot, body =>
            {
                body.Write(wanted.Count);
                foreach ((ItemDrop.ItemData item, int count) in wanted)
                {
                    body.Write(item.m_gridPos);
                    body.Write(item.m_shared.m_name);
                    body.Write(count);
                }
            }, done);
        }

        /// <summary>
        /// Puts amount of the player's item into the chest, at the chest slot when one is given and
        /// has room, else wherever it fits. What the chest does not accept is refunded to the
        /// item's slot.
        /// </summary>
        public static void Put(Container chest, Player player, ItemDrop.ItemData item, int amount, Vector2i? slot = null, Action<bool> done = null)
        {
            Send(chest, "Burrow_Put", slot ?? ChestOps.NoSlot, body =>
            {
                ItemPacket.Write(body, ItemPacket.Copy(item, amount));
                body.Write(slot.HasValue);
                body.Write(slot ?? ChestOps.NoSlot);
            }, done);
        }

        /// <summary>Moves amount of the chest's item to another slot of the same chest.</summary>
        public static void Move(Container chest, ItemDrop.ItemData item, int amount, Vector2i to, Action<bool> done = null)
        {
            Send(chest, "Burrow_Move", item.m_gridPos, body =>
            {
                body.Write(item.m_gridPos);
                body.Write(to);
                body.Write(amount);
                body.Write(item.m_shared.m_name);
            }, done);
        }

        /// <summary>
        /// Place stacks: offers every stack of the player's that the chest already holds, except
        /// what stays with the player (equipped, favourites, special slots).
        /// </summary>
        public static void StackAll(Container chest, Player player, Action<bool> done = null)
        {
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> offers = inventory.GetAllItems().Where(item =>
                !PlaceStacksFavourites.Stays(player, item) && !PackPanelGrid.InSlot(player, inventory, item) &&
                chest.GetInventory().GetAllItems().Any(held => ItemCompatibility.Same(held, item))).ToList();
            if (offers.Count == 0)
            {
                done?.Invoke(false);
                return;
            }
            Send(chest, "Burrow_StackAll", ChestOps.NoSlot, body =>
            {
                body.Write(offers.Count);
                for (int index = 0; index < offers.Count; index++)
                {
                    body.Write(index);
                    ItemPacket.Write(body, offers[index]);
                }
            }, done);
        }

        private static void Taking(Container chest, ItemDrop.ItemData item, int amount, Vector2i? target, Action<bool> done)
        {
            // The stack the player saw goes along with the amount asked for.
            Send(chest, "Burrow_Take", item.m_gridPos, body =>
            {
                body.Write(item.m_gridPos);
                body.Write(item.m_shared.m_name);
                body.Write(item.m_stack);
                body.Write(amount);
            }, done, target);
        }

        private static void Send(Container chest, string kind, Vector2i slot, Action<ZPackage> body, Action<bool> done, Vector2i? target = null)
        {
            ChestRequester.Send(chest, kind, slot, body, reply => done?.Invoke(true), reason => done?.Invoke(false), target);
        }
    }
}
