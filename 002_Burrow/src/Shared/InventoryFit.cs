/*
 * InventoryFit estimates how many units of an item an inventory can still take, counting empty
 * slots plus unused room in partial stacks grouped by compatibility key. Each Reserve draws that
 * estimate down, so later calls see earlier reservations. InventoryTransferDelta performs one
 * move: it snapshots the destination, runs the supplied add delegate, measures which matching
 * stacks grew, removes that many units from the source, and takes any surplus back out of the
 * destination. Mismatches it cannot reconcile are logged as warnings, not thrown.
 */
using System.Collections.Generic;

namespace Burrow.Shared
{
    public sealed class InventoryFit
    {
        private int freeSlots;
        /// <summary>
        /// Maps compatibility key to units that still fit in existing partial stacks or in leftover
        /// room of slots claimed by Reserve.
        /// </summary>
        private readonly Dictionary<string, int> space = new Dictionary<string, int>();

        public InventoryFit(Inventory inventory)
        {
            freeSlots = inventory.GetEmptySlots();
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                // A stack of 30 with a maximum of 50 adds 20 to its key; items without a key are
                // skipped.
                int partial = held.m_shared.m_maxStackSize - held.m_stack;
                string key = ItemCompatibility.Key(held);
                if (partial > 0 && key != null) space[key] = Room(key) + partial;
            }
        }

        public int Reserve(ItemDrop.ItemData item, int amount)
        {
            if (item == null || amount <= 0) return 0;
            int stackMax = item.m_shared.m_maxStackSize;
            string key = ItemCompatibility.Key(item);
            // Items with no drop prefab have no key, so nothing is reserved for them.
            if (stackMax < 1 || key == null) return 0;

            int fromPartial = Room(key);
            // Partial stacks fill first; for example, with 120 units, a maximum of 50, 20 partial
            // room and 2 free slots, this takes 20, the loop fills 50 and 50, and 120 is returned;
            // with only 1 free slot, 70 is returned.
            int reserved = fromPartial < amount ? fromPartial : amount;
            space[key] = fromPartial - reserved;
            int left = amount - reserved;
            while (left > 0 && TakeSlot())
            {
                int fill = left < stackMax ? left : stackMax;
                left -= fill;
                // Unused room in the last claimed slot goes back into space, so a later Reserve of
                // the same key can fill it.
                space[key] += stackMax - fill;
            }
            return amount - left;
        }

        private bool TakeSlot()
        {
            if (freeSlots <= 0) return false;
            freeSlots--;
            return true;
        }

        private int Room(string key)
        {
            return space.TryGetValue(key, out int value) ? value : 0;
        }
    }

    internal static class InventoryTransferDelta
    {
        /// <summary>
        /// Returns the units actually debited from the source; sourceChanged is set whenever the
        /// source item's presence or stack differs from its starting value, even when 0 is
        /// returned.
        /// </summary>
        internal static int Move(Inventory source, ItemDrop.ItemData item, int amount, Inventory destination, ItemDrop.ItemData moving, System.Action<ItemDrop.ItemData> add, string operation, out bool sourceChanged)
        {
            sourceChanged = false;
            int before = source.ContainsItem(item) ? item.m_stack : 0;
            if (before <= 0) return 0;
            AddedDelta delta = new AddedDelta(destination, moving, amount);
            // Exceptions from add are swallowed; only the measured change in the destination
            // counts.
            try { add(moving); } catch (System.Exception) { }
            sourceChanged = !source.ContainsItem(item) || item.m_stack != before;
            if (!delta.Capture(out int added, out int expected))
            {
                Warn(operation);
                // When the measured rise disagrees with the expected amount, the larger of the two
                // is used.
                added = System.Math.Max(added, expected);
            }
            if (added <= 0) return 0;
            int removeCurrent = source.ContainsItem(item) ? item.m_stack : 0;
            // Any exception is swallowed, and SourceDebit measures the real drop instead.
            try { if (removeCurrent > 0) source.RemoveItem(item, added); } catch (System.Exception) { }
            sourceChanged = !source.ContainsItem(item) || item.m_stack != before;
            if (!SourceDebit(source, item, removeCurrent, added, out int debited))
            {
                Warn(operation);
                // If the debit cannot be measured consistently, the whole addition is taken back
                // and nothing counts as moved.
                if (!delta.TakeBack(added)) Warn(operation);
                return 0;
            }
            // If the source lost fewer units than were added, the difference leaves the
            // destination; for example, 10 added and 7 debited takes back 3 and returns 7.
            if (debited < added && !delta.TakeBack(added - debited)) Warn(operation);
            return debited;
        }

        /// <summary>
        /// Measures the drop in the source stack: a vanished item counts as its whole prior stack,
        /// and a stack that grew, went negative or fell by more than limit fails.
        /// </summary>
        private static bool SourceDebit(Inventory source, ItemDrop.ItemData item, int before, int limit, out int debited)
        {
            debited = 0;
            if (before <= 0) return true;
            if (!source.ContainsItem(item)) { debited = before; return debited <= limit; }
            if (item.m_stack < 0 || item.m_stack > before) return false;
            debited = before - item.m_stack;
            return debited <= limit;
        }

        /// <summary>
        /// Looser than ItemCompatibility.Key: only name, quality and world level must match.
        /// </summary>
        private static bool Stacks(ItemDrop.ItemData item, ItemDrop.ItemData moving)
        {
            return item.m_shared != null && moving.m_shared != null &&
                   item.m_shared.m_name == moving.m_shared.m_name &&
                   item.m_quality == moving.m_quality && item.m_worldLevel == moving.m_worldLevel;
        }

        private static void Warn(string operation)
        {
            Plugin.Log.LogWarning($"Burrow: {operation} could not finish exact compensation; live inventories were not replaced");
        }

        private sealed class AddedDelta
        {
            private readonly Inventory inventory;
            private readonly ItemDrop.ItemData moving;
            private readonly int limit;
            private readonly Dictionary<ItemDrop.ItemData, int> before = new Dictionary<ItemDrop.ItemData, int>();
            private readonly List<Entry> entries = new List<Entry>();

            internal AddedDelta(Inventory inventory, ItemDrop.ItemData moving, int limit)
            {
                this.inventory = inventory;
                this.moving = moving;
                this.limit = limit;
                // Stack sizes are recorded by item reference, so any item added later counts from
                // zero.
                foreach (ItemDrop.ItemData held in inventory.GetAllItems()) before[held] = held.m_stack;
            }

            internal bool Capture(out int added, out int expected)
            {
                entries.Clear();
                added = 0;
                bool created = !before.ContainsKey(moving) && inventory.ContainsItem(moving);
                // The count is limit minus what is left on moving; if moving itself became a new
                // entry, this is simply limit.
                expected = limit - moving.m_stack + (created ? moving.m_stack : 0);
                if (expected < 0 || expected > limit)
                {
                    // An out-of-range value is clamped and reported as a mismatch.
                    expected = System.Math.Max(0, System.Math.Min(limit, expected));
                    return false;
                }
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                {
                    int stackBefore;
                    stackBefore = before.TryGetValue(held, out int value) ? value : 0;
                    int rise = held.m_stack - stackBefore;
                    // Only stacks that grew and match moving are attributed to the move.
                    if (rise <= 0 || !Stacks(held, moving)) continue;
                    entries.Add(new Entry(held, stackBefore, rise));
                    added += rise;
                }
                return added == expected;
            }

            /// <summary>
            /// Takes units back newest entry first, each entry giving at most its own rise; with
            /// rises 5 then 4 and amount 6, the second gives 4 and the first 2. Entries are
            /// validated before anything is removed.
            /// </summary>
            internal bool TakeBack(int amount)
            {
                if (amount <= 0) return true;
                List<Removal> removals = new List<Removal>();
                for (int i = entries.Count - 1; i >= 0 && amount > 0; i--)
                {
                    Entry entry = entries[i];
                    int debit = System.Math.Min(amount, entry.Added);
                    if (!inventory.ContainsItem(entry.Item) ||
                        entry.Item.m_stack < entry.Before + entry.Added)
                        return false;
                    removals.Add(new Removal(entry.Item, debit));
                    amount -= debit;
                }
                if (amount > 0) return false;
                foreach (Removal removal in removals)
                {
                    int before = removal.Item.m_stack;
                    try { inventory.RemoveItem(removal.Item, removal.Amount); }
                    catch (System.Exception) { }
                    int remaining = inventory.ContainsItem(removal.Item) ? removal.Item.m_stack : 0;
                    int expected = before - removal.Amount;
                    if (remaining != expected)
                    {
                        // If RemoveItem did not reach the expected stack, the stack is forced:
                        // dropped when it should be empty, otherwise set and re-added if missing,
                        // then the inventory is notified.
                        if (expected <= 0) inventory.GetAllItems().Remove(removal.Item);
                        else
                        {
                            removal.Item.m_stack = expected;
                            if (!inventory.ContainsItem(removal.Item)) inventory.GetAllItems().Add(removal.Item);
                        }
                        try { inventory.Changed(false, false); } catch (System.Exception) { }
                        if ((inventory.ContainsItem(removal.Item) ? removal.Item.m_stack : 0) != expected) return false;
                    }
                }
                return true;
            }

            private sealed class Entry
            {
                internal readonly ItemDrop.ItemData Item;
                internal readonly int Before;
                internal readonly int Added;
                internal Entry(ItemDrop.ItemData item, int before, int added) { Item = item; Before = before; Added = added; }
            }

            private sealed class Removal
            {
                internal readonly ItemDrop.ItemData Item;
                internal readonly int Amount;
                internal Removal(ItemDrop.ItemData item, int amount) { Item = item; Amount = amount; }
            }
        }
    }
}
