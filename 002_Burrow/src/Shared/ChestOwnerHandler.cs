using System.Collections.Generic;
using System.Linq;
using Burrow.SharedTransfers;
using ZalraRia.Burrow;

namespace Burrow.Shared
{
    /// <summary>
    /// The chest owner's side of the shared chest writes. Each reads the whole request (header
    /// included), changes the planned copy of the chest while the owner plans, and answers once.
    /// </summary>
    internal static class ChestOwnerHandler
    {
        /// <summary>Replies with the taken item (its grid position the chest slot).</summary>
        public static void Take(Container chest, long sender, ZPackage body)
        {
            Inventory inventory = Begin(chest, body);
            Vector2i slot = body.ReadVector2i();
            string name = body.ReadString();
            // The stack the player saw; the chest's hash already proved it unchanged.
            body.ReadInt();
            int requested = body.ReadInt();
            ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
            int taken = SharedChestArbiter.ExactTake(item?.m_shared.m_name, item?.m_stack ?? 0, name, requested);
            ZPackage reply = new ZPackage();
            if (taken == 0 || !ItemPacket.Write(reply, ItemPacket.Copy(item, taken)))
            {
                SharedTransferOwner.CaptureReply(false, "denied", null);
                return;
            }
            inventory.RemoveItem(item, taken);
            SharedTransferOwner.CaptureReply(true, "", reply);
        }

        /// <summary>Replies with the count and the items taken, each as much as its slot still holds.</summary>
        public static void TakeAll(Container chest, long sender, ZPackage body)
        {
            Inventory inventory = Begin(chest, body);
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            for (int count = body.ReadInt(); count > 0; count--)
            {
                Vector2i slot = body.ReadVector2i();
                string name = body.ReadString();
                int requested = body.ReadInt();
                ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
                int amount = SharedChestArbiter.PartialTake(item?.m_shared.m_name, item?.m_stack ?? 0, name, requested);
                if (amount == 0) continue;
                taken.Add(ItemPacket.Copy(item, amount));
                inventory.RemoveItem(item, amount);
            }
            if (taken.Count == 0)
            {
                SharedTransferOwner.CaptureReply(false, "denied", null);
                return;
            }
            ZPackage reply = new ZPackage();
            reply.Write(taken.Count);
            foreach (ItemDrop.ItemData item in taken) ItemPacket.Write(reply, item);
            SharedTransferOwner.CaptureReply(true, "", reply);
        }

        /// <summary>Replies with how many of the offer the chest accepted.</summary>
        public static void Put(Container chest, long sender, ZPackage body)
        {
            Inventory inventory = Begin(chest, body);
            ItemDrop.ItemData offer = ItemPacket.Read(body);
            bool aimed = body.ReadBool();
            Vector2i slot = body.ReadVector2i();
            int accepted = Add(inventory, offer, aimed ? slot : (Vector2i?)null);
            ZPackage reply = new ZPackage();
            reply.Write(accepted);
            Answer(accepted, reply);
        }

        /// <summary>Moves within the chest; the reply is empty.</summary>
        public static void Move(Container chest, long sender, ZPackage body)
        {
            Inventory inventory = Begin(chest, body);
            Vector2i from = body.ReadVector2i();
            Vector2i to = body.ReadVector2i();
            int count = body.ReadInt();
            string name = body.ReadString();
            ItemDrop.ItemData item = inventory.GetItemAt(from.x, from.y);
            bool moved = SharedChestArbiter.ExactTake(item?.m_shared.m_name, item?.m_stack ?? 0, name, count) > 0 &&
                         inventory.MoveItemToThis(inventory, item, count, to.x, to.y);
            SharedTransferOwner.CaptureReply(moved, moved ? "" : "denied", null);
        }

        /// <summary>Replies with the count and, per offer, its index and how many the chest accepted.</summary>
        public static void StackAll(Container chest, long sender, ZPackage body)
        {
            Inventory inventory = Begin(chest, body);
            ZPackage reply = new ZPackage();
            int count = body.ReadInt(), total = 0;
            reply.Write(count);
            for (int index = 0; index < count; index++)
            {
                reply.Write(body.ReadInt());
                int accepted = Add(inventory, ItemPacket.Read(body), null);
                reply.Write(accepted);
                total += accepted;
            }
            Answer(total, reply);
        }

        private static Inventory Begin(Container chest, ZPackage body)
        {
            ChestRequests.ReadHeader(body);
            return SharedTransferOwner.PlanningInventory(chest) ?? chest.GetInventory();
        }

        /// <summary>
        /// Adds the offer at the slot when it has room there, else wherever it fits; what was
        /// accepted is measured on the inventory, so any partial add counts exactly.
        /// </summary>
        private static int Add(Inventory inventory, ItemDrop.ItemData offer, Vector2i? slot)
        {
            int before = Units(inventory);
            if (!(slot is Vector2i at && inventory.AddItem(offer, offer.m_stack, at.x, at.y))) inventory.AddItem(offer.Clone());
            return Units(inventory) - before;
        }

        private static int Units(Inventory inventory)
        {
            return inventory.GetAllItems().Sum(item => item.m_stack);
        }

        /// <summary>A chest that accepted nothing is full.</summary>
        private static void Answer(int accepted, ZPackage reply)
        {
            if (accepted > 0) SharedTransferOwner.CaptureReply(true, "", reply);
            else SharedTransferOwner.CaptureReply(false, "chestfull", null);
        }
    }
}
