/*
 * Checks and applies shared-chest transfers against serialized player inventory snapshots
 * (NativeImage). Request bodies and receipt payloads are parsed strictly: the header's player id
 * must match the actor, entry counts are bounded, items are validated, and any bytes left unread
 * are rejected. Escrow removes the offered stacks from a copy of the snapshot after checking them
 * against the live inventory. CheckTakeCapacity tries a take against a loaded snapshot, and
 * Settlement credits refunds or received items into a copy. Each placement goes through Add, which
 * fills matching stacks and then free cells inside the player's unblocked main-grid rows.
 */
using Burrow.Core;
using Burrow.Resources;
using Burrow.Shared;
using Burrow.Stow;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static Burrow.Core.PackPanelGrid;

namespace Burrow.SharedTransfers;

internal static class SharedTransferItems {
    /// <summary>
    /// Upper bound that Count enforces on every multi-entry list read from a body or payload.
    /// </summary>
    const int MaximumEntries = 1024;

    /// <summary>
    /// Snapshot id is the actor prefixed with "player:", and the size comes from the live
    /// inventory's dimensions.
    /// </summary>
    internal static NativeImage Image(Inventory inventory, string actor)
        => new() { Id = "player:" + actor, Width = inventory.GetWidth(),
            Height = inventory.GetHeight(), Data = NativeBundleStore.Bytes(inventory) };

    /// <summary>
    /// Called after the last expected field so that a body carrying extra bytes fails rather than
    /// being partly accepted.
    /// </summary>
    static void End(ZPackage packet) {
        if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Transfer body trailing data.");
    }
    /// <summary>
    /// Rejects negative counts and counts above MaximumEntries before any loop uses them.
    /// </summary>
    static int Count(ZPackage packet) {
        int count = packet.ReadInt();
        if (count is < 0 or > MaximumEntries) throw new InvalidDataException("Transfer item count.");
        return count;
    }
    /// <summary>
    /// Returns the packet positioned after the header, so callers read kind-specific fields next.
    /// The header's player id must equal request.Actor when formatted with the invariant culture.
    /// </summary>
    static ZPackage Body(TransferRequest request) {
        if (request.Body.Length > TransferWire.Maximum) throw new InvalidDataException("Transfer body bound.");
        ZPackage packet = new(request.Body);
        ChestRequests.Header header = ChestRequests.ReadHeader(packet);
        if (header.PlayerId.ToString(CultureInfo.InvariantCulture) != request.Actor)
            throw new InvalidDataException("Transfer actor mismatch.");
        return packet;
    }
    /// <summary>
    /// An item must have a drop prefab, a positive stack, a max stack of at least 1, and a stack no
    /// larger than that max.
    /// </summary>
    static ItemDrop.ItemData Item(ZPackage packet) {
        ItemDrop.ItemData item = ItemPacket.Read(packet);
        if (item is null || !item.m_dropPrefab || item.m_stack <= 0 || item.m_shared.m_maxStackSize < 1 ||
            item.m_stack > item.m_shared.m_maxStackSize) throw new InvalidDataException("Invalid transfer item.");
        return item;
    }
    /// <summary>
    /// Serialized bytes serve as the equality key for item comparisons throughout this class.
    /// </summary>
    static byte[] Bytes(ItemDrop.ItemData item) {
        ZPackage packet = new();
        if (!ItemPacket.Write(packet, item)) throw new InvalidDataException("Missing transfer prefab.");
        return packet.GetArray();
    }
    /// <summary>
    /// Put yields one offer and StackAll yields count offers. Any other kind returns an empty list
    /// without the trailing-data check.
    /// </summary>
    static List<ItemDrop.ItemData> Offers(TransferRequest request) {
        ZPackage packet = Body(request);
        List<ItemDrop.ItemData> offers = new();
        if (request.Kind == "Burrow_Put") {
            // The trailing bool and Vector2i are read only to advance the packet so that End can
            // pass.
            offers.Add(Item(packet)); packet.ReadBool(); packet.ReadVector2i();
        } else if (request.Kind == "Burrow_StackAll") {
            int count = Count(packet);
            for (int index = 0; index < count; index++) {
                // Each StackAll entry carries its own position, which must equal 0, 1, 2 and so
                // on.
                if (packet.ReadInt() != index) throw new InvalidDataException("Escrow index mismatch.");
                offers.Add(Item(packet));
            }
        } else return offers;
        End(packet);
        return offers;
    }

    // Only assert gameplay ownership after the exact bundle has loaded back.
    internal static NativeImage Escrow(TransferRequest request, NativeImage before, Player player) {
        // The round-trip result is discarded.
        TransferWire.Decode(TransferWire.Encode(request));
        NativeImage image = before.Copy();
        Inventory after = image.Load();
        HashSet<Vector2i> slots = new();
        // If the reloaded inventory does not serialize back to the exact original bytes, nothing
        // is escrowed.
        if (!NativeBundleStore.Bytes(after).SequenceEqual(before.Data))
            throw new InvalidDataException("Inventory does not load back exactly; nothing escrowed.");
        foreach (ItemDrop.ItemData offer in Offers(request)) {
            // Two offers may not claim the same grid cell, so one stack cannot be escrowed twice.
            if (!slots.Add(offer.m_gridPos)) throw new InvalidDataException("Aliased escrow slot.");
            Inventory source = player.GetInventory();
            ItemDrop.ItemData live = source.GetItemAt(offer.m_gridPos.x, offer.m_gridPos.y);
            // The live stack must still hold at least the offered amount, be unequipped and not in
            // a slot, and match the offer byte-for-byte once cut to the offered count.
            if (live is null || live.m_stack < offer.m_stack || live.m_equipped || player.IsItemEquiped(live) ||
                InSlot(player, source, live) || !Bytes(ItemPacket.Copy(live, offer.m_stack)).SequenceEqual(Bytes(offer)))
                throw new InvalidDataException("Offered stack changed before escrow.");
            // The same match is then required on the loaded snapshot, which is the inventory
            // actually modified.
            ItemDrop.ItemData exact = after.GetItemAt(offer.m_gridPos.x, offer.m_gridPos.y);
            if (exact is null || exact.m_stack < offer.m_stack ||
                !Bytes(ItemPacket.Copy(exact, offer.m_stack)).SequenceEqual(Bytes(offer)))
                throw new InvalidDataException("Escrow snapshot mismatch.");
            // For example, a snapshot stack of 10 with an offer of 4 leaves 6, and an offer of 10
            // removes the entry.
            exact.m_stack -= offer.m_stack;
            if (exact.m_stack == 0) after.GetAllItems().Remove(exact);
        }
        // Only image.Data changes, so the id and size copied from before are kept.
        image.Data = NativeBundleStore.Bytes(after);
        return image;
    }
    // Dictionary keyed by the request's slot; value is (item name, quantity).
    static Dictionary<Vector2i, (string Name, int Count)> TakeEntries(TransferRequest request) {
        ZPackage packet = Body(request);
        Dictionary<Vector2i, (string Name, int Count)> entries = new();
        if (request.Kind == "Burrow_Take") {
            Vector2i coordinates = packet.ReadVector2i();
            string name = packet.ReadString();
            int quantity = packet.ReadInt();
            int requested = packet.ReadInt();
            // Take requires 0 < requested <= quantity and records the requested amount, not the
            // quantity.
            if (quantity < requested || requested <= 0)
                throw new InvalidDataException("Invalid take count.");
            entries.Add(coordinates, (name, requested));
        } else if (request.Kind == "Burrow_TakeAll") {
            int count = Count(packet);
            for (int index = 0; index < count; index++) {
                Vector2i coordinates = packet.ReadVector2i();
                string name = packet.ReadString();
                int quantity = packet.ReadInt();
                // Each TakeAll entry needs a positive quantity and a cell not already listed.
                if (quantity <= 0 || entries.ContainsKey(coordinates))
                    throw new InvalidDataException("Invalid take entry.");
                entries.Add(coordinates, (name, quantity));
            }
        } else if (request.Kind == "Burrow_Move") {
            // Move is only validated. It contributes no entries, so capacity checks and take
            // credits treat it as empty.
            packet.ReadVector2i(); packet.ReadVector2i();
            if (packet.ReadInt() <= 0) throw new InvalidDataException("Invalid move count.");
            packet.ReadString();
        } else return entries;
        End(packet);
        return entries;
    }
    internal static void CheckTakeCapacity(TransferRequest request, Inventory chest, NativeImage before,
        Player player, Vector2i target) {
        // One loaded snapshot is shared by all removals, so earlier entries use up space that
        // later ones then cannot use.
        Inventory availability = before.Load();
        KeyValuePair<Vector2i, (string Name, int Count)>[] removals = TakeEntries(request).ToArray();
        foreach (KeyValuePair<Vector2i, (string Name, int Count)> removal in removals) {
            Vector2i coordinates = removal.Key;
            ItemDrop.ItemData item = chest.GetItemAt(coordinates.x, coordinates.y);
            // The chest item must match the recorded name and hold at least the requested count,
            // and a copy of that count must fit fully.
            if (item is null || item.m_shared.m_name != removal.Value.Name || item.m_stack < removal.Value.Count ||
                !Add(availability, ItemPacket.Copy(item, removal.Value.Count), player, target))
                throw new InvalidDataException("Take does not fit safely.");
        }
    }

    internal static bool Settlement(TransferClientIntent intent, TransferReceipt receipt,
        NativeImage before, Player player, out NativeImage after) {
        TransferRequest request = intent.Request;
        // after starts as a copy of before, so a false return leaves its Data equal to before.
        after = before.Copy();
        // Recovery receipts are refused here, as are receipts that do not match the request.
        if (!receipt.Matches(request) || receipt.Disposition == TransferDisposition.Recovery)
            throw new InvalidDataException("Unmatched transfer receipt.");
        Inventory result = after.Load();
        List<ItemDrop.ItemData> credits = new();
        List<ItemDrop.ItemData> offers = Offers(request);
        if (request.Kind == "Burrow_Put" || request.Kind == "Burrow_StackAll") {
            Dictionary<int, int> acceptance = new();
            if (receipt.Disposition == TransferDisposition.Applied) {
                ZPackage packet = new(receipt.Payload);
                // Put acceptance is a single int stored under offer index 0. StackAll sends (offer
                // index, accepted) pairs with no repeated index.
                if (request.Kind == "Burrow_Put") acceptance.Add(0, packet.ReadInt());
                else { int count = Count(packet);
                    for (int index = 0; index < count; index++) { int offer = packet.ReadInt(); int accepted = packet.ReadInt();
                        if (acceptance.ContainsKey(offer)) throw new InvalidDataException("Duplicate acceptance."); acceptance.Add(offer, accepted); } }
                End(packet);
            }
            // Without an Applied receipt the acceptance map stays empty, and the refunds are
            // computed from that map.
            int[] refunds = TransferClientLedger.RefundCounts(offers.Select(offer => offer.m_stack).ToArray(), acceptance);
            // Refunds go back as copies of the original offers that keep their grid positions.
            for (int index = 0; index < refunds.Length; index++) if (refunds[index] > 0) credits.Add(ItemPacket.Copy(offers[index], refunds[index]));
        } else {
            if (receipt.Disposition == TransferDisposition.Applied && request.Kind is "Burrow_Take" or "Burrow_TakeAll") {
                Dictionary<Vector2i, (string, int)> requested = TakeEntries(request);
                HashSet<Vector2i> returned = new();
                ZPackage packet = new(receipt.Payload);
                int count = request.Kind == "Burrow_Take" ? 1 : Count(packet);
                for (int index = 0; index < count; index++) {
                    ItemDrop.ItemData item = Item(packet);
                    // Each returned item must come from a distinct requested cell, carry the
                    // requested name, and not exceed the requested count.
                    if (!returned.Add(item.m_gridPos) || !requested.TryGetValue(item.m_gridPos, out (string Name, int Count) expected) ||
                        expected.Name != item.m_shared.m_name || item.m_stack > expected.Count)
                        throw new InvalidDataException("Receipt exceeds requested items.");
                    credits.Add(item);
                }
                End(packet);
            } else if (receipt.Disposition == TransferDisposition.Applied && request.Kind == "Burrow_Move" && receipt.Payload.Length > 0)
                throw new InvalidDataException("Unexpected move payload.");
        }
        foreach (ItemDrop.ItemData item in credits) {
            // Refunds aim at their original cell, and taken items aim at the client's chosen
            // target.
            Vector2i target = request.Kind == "Burrow_Put" || request.Kind == "Burrow_StackAll" ? item.m_gridPos : new Vector2i(intent.TargetX, intent.TargetY);
            // Stops at the first credit that cannot fully fit. Add may already have changed result
            // by then, but after.Data is not rewritten.
            if (!Add(result, item, player, target)) return false;
        }
        after.Data = NativeBundleStore.Bytes(result);
        return true;
    }

    /// <summary>
    /// Compares two items on every serialized field except stack size, grid position, equipped
    /// state and pickedUp, which are normalized on clones.
    /// </summary>
    static bool Same(ItemDrop.ItemData first, ItemDrop.ItemData second) {
        ItemDrop.ItemData one = first.Clone(); ItemDrop.ItemData two = second.Clone();
        one.m_stack = two.m_stack = 1;
        one.m_gridPos = two.m_gridPos = new Vector2i(0, 0);
        one.m_equipped = two.m_equipped = false;
        one.m_pickedUp = two.m_pickedUp = true;
        return Bytes(one).SequenceEqual(Bytes(two));
    }

    /// <summary>
    /// Parses the receipt as Settlement does, but without the checks against the request.
    /// </summary>
    internal static void NativePickup(TransferClientIntent intent, TransferReceipt receipt,
        Inventory inventory, IReadOnlyList<ItemDrop.ItemData> original) {
        if (receipt.Disposition != TransferDisposition.Applied ||
            intent.Request.Kind is not "Burrow_Take" and not "Burrow_TakeAll") return;
        ZPackage packet = new(receipt.Payload);
        int count = intent.Request.Kind == "Burrow_Take" ? 1 : Count(packet);
        List<ItemDrop.ItemData> credits = new();
        for (int index = 0; index < count; index++) credits.Add(Item(packet));
        End(packet);
        // Inventory items not present by reference in original count as newly added. If an
        // unpicked credit matches one, that item's pickedUp is cleared, undoing the true that Add
        // sets.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            if (!original.Any(old => ReferenceEquals(old, item)) && credits.Any(credit => !credit.m_pickedUp && Same(credit, item)))
                item.m_pickedUp = false;
    }

    /// <summary>
    /// Returns true only when the whole stack was placed. Cells merged or filled before a failure
    /// stay changed.
    /// </summary>
    static bool Add(Inventory inventory, ItemDrop.ItemData item, Player player, Vector2i preferred) {
        int width = inventory.GetWidth();
        // Usable rows are limited to the smaller of the target's height and the player's main-grid
        // rows.
        int rows = Math.Min(inventory.GetHeight(), MainGrid.Rows(player, player.GetInventory()));
        // Blocked cells are taken from the player's live inventory even when the target is a
        // snapshot.
        HashSet<Vector2i> blocked = new(BlockedCells(player, player.GetInventory()));
        int remaining = item.m_stack;
        int maximum = item.m_shared.m_maxStackSize;
        bool Cell(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < width && p.y < rows && !blocked.Contains(p);
        void Place(Vector2i slot) {
            if (remaining == 0 || !Cell(slot)) return;
            // An occupied cell either gets topped up to the max stack or, when it holds a
            // different item, is skipped.
            if (inventory.GetItemAt(slot.x, slot.y) is ItemDrop.ItemData existing) {
                if (Same(existing, item) && existing.m_stack < maximum) {
                    int used = Math.Min(remaining, maximum - existing.m_stack);
                    existing.m_stack += used; remaining -= used;
                }
                return;
            }
            // A new stack holds at most one max stack, so for example 25 items with a max of 20
            // place 20 here and leave 5.
            ItemDrop.ItemData placed = item.Clone();
            placed.m_gridPos = slot; placed.m_equipped = false; placed.m_pickedUp = true;
            placed.m_stack = Math.Min(remaining, maximum);
            inventory.GetAllItems().Add(placed); remaining -= placed.m_stack;
        }
        Place(preferred);
        // Iterates a copy of the item list because Place can add items to it while the loop runs.
        foreach (ItemDrop.ItemData source in inventory.GetAllItems().ToArray())
            if (Cell(source.m_gridPos) && Same(source, item)) Place(source.m_gridPos);
        for (int row = 0; row < rows && remaining > 0; row++) {
            // Empty cells are tried starting from the second row and wrapping to the first. With 4
            // rows the order is 1, 2, 3, 0.
            int rotatedRow = (row + 1) % rows;
            for (int column = 0; column < width && remaining > 0; column++)
                if (inventory.GetItemAt(column, rotatedRow) is null) Place(new Vector2i(column, rotatedRow));
        }
        return remaining == 0;
    }
}
