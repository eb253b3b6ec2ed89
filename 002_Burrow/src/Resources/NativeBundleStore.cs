/*
 * Keeps, per payment source, index-aligned before and after images of the serialized inventories a
 * payment touches (the local player's and chests) and moves live inventories between them.
 * Bindings come from the decision journal at construction, or from Bind and Rebind. IsBound must
 * succeed before Capture, Apply or Save will act, and it leaves its failure reason in
 * BindingFailure. Apply writes the after image, and Save persists it and stamps receipt markers;
 * every method skips entries whose marker counts as confirmed. Hold, Release and ReleaseObserved
 * manage a hold key on bound chests' ZDOs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Burrow;
using Burrow.Shared;
using UnityEngine;

namespace Burrow.Resources
{
    internal sealed class NativeBundleStore : IInventoryImageStore, IInventoryCheckpointStore, IInventoryRecoveryDiagnostics, IInventoryImageRebase
    {
        /// <summary>
        /// Keys written to chest ZDOs by Hold: HoldKey stores the holding source string, and
        /// HoldUntil stores a UTC tick deadline, or 0 when decided or released.
        /// </summary>
        internal const string HoldKey = "burrow.resource-hold";
        internal const string HoldUntil = "burrow.resource-hold-until";
        /// <summary>
        /// actor is compared with the local player's ID as an invariant-culture string.
        /// rebaseUnpaid enables TryRebase, Rebind and the unchanged-player shortcut.
        /// </summary>
        private readonly long world; private readonly string actor; private readonly bool rebaseUnpaid;
        /// <summary>
        /// Invoked by Apply with the source, the target inventory and its items copied before the
        /// payment was written, just before Changed fires.
        /// </summary>
        internal Action<string, Inventory, IReadOnlyList<ItemDrop.ItemData>> BeforeChanged;
        /// <summary>
        /// Raised by WriteKeys after every key write, whatever the key.
        /// </summary>
        internal static Action<Container> HoldChanged;
        /// <summary>
        /// Shared by all instances. Warnings blocked by the throttle are counted, and the count is
        /// reported and reset with the next warning that gets through.
        /// </summary>
        private static readonly RecoveryThrottle diagnostics = new RecoveryThrottle(300);
        private static int suppressedDiagnostics;
        /// <summary>
        /// Reports the given code together with the reason left by the most recent IsBound call.
        /// </summary>
        public void RecoveryRequired(string code)
        {
            if (!diagnostics.TryEnter(UnityEngine.Time.realtimeSinceStartupAsDouble))
            {
                // Saturates at int.MaxValue instead of wrapping to a negative count.
                if (suppressedDiagnostics < int.MaxValue) suppressedDiagnostics++;
                return;
            }
            Plugin.Log.LogWarning("Burrow native inventory recovery: " + code + " binding=" + BindingFailure +
                (suppressedDiagnostics > 0 ? " (suppressed " + suppressedDiagnostics + " recovery warnings)" : ""));
            suppressedDiagnostics = 0;
        }
        /// <summary>
        /// Bind guarantees that entry i of Before and entry i of After share Id, Width and Height,
        /// and every loop below pairs them by index.
        /// </summary>
        private readonly Dictionary<string, (NativeImage[] Before, NativeImage[] After)> bindings =
            new Dictionary<string, (NativeImage[], NativeImage[])>();
        /// <summary>
        /// Once a source is added it is never removed, so it marks every entry of that source
        /// confirmed from then on.
        /// </summary>
        private readonly HashSet<string> confirmed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// While a source is listed here, the player's receipt marker for it is ignored, because no
        /// successful profile save has been seen for it yet.
        /// </summary>
        private readonly HashSet<string> unsavedPlayerReceipts = new HashSet<string>(StringComparer.Ordinal);
        internal string BindingFailure { get; private set; } = "";

        internal NativeBundleStore(InventoryDecisionJournal journal, long world, string actor,
            bool rebaseUnpaid = false)
        {
            this.world = world; this.actor = actor; this.rebaseUnpaid = rebaseUnpaid;
            // Every journal record is bound. Records already Decided are treated as having an
            // unsaved player receipt, so a stale marker in custom data does not count until Save
            // succeeds again.
            foreach (InventoryDecisionRecord r in journal.Snapshot())
            {
                Bind(r.Source, r.Before, r.After);
                if (r.State == InventoryDecision.Decided) unsavedPlayerReceipts.Add(r.Source);
            }
        }

        /// <summary>
        /// Uses the game's own inventory serialization. These bytes are what images store and what
        /// every equality check compares.
        /// </summary>
        internal static byte[] Bytes(Inventory inventory)
        {
            ZPackage package = new ZPackage(); inventory.Save(package); return package.GetArray();
        }
        internal static byte[] Encode(NativeImage[] images)
        {
            // Layout is version 1, entry count, then id, width, height and inventory bytes per
            // entry; Decode reads the same order.
            ZPackage p = new ZPackage(); p.Write(1); p.Write(images.Length);
            foreach (NativeImage e in images) { p.Write(e.Id); p.Write(e.Width); p.Write(e.Height); p.Write(e.Data); }
            return p.GetArray();
        }
        private static NativeImage[] Decode(byte[] bytes)
        {
            ZPackage p = new ZPackage(bytes); if (p.ReadInt() != 1) throw new InvalidDataException("Unknown native payment image.");
            // Counts outside 1..32 are rejected.
            int count = p.ReadInt(); if (count < 1 || count > 32) throw new InvalidDataException("Payment inventory bound.");
            NativeImage[] images = new NativeImage[count];
            for (int i = 0; i < count; i++)
            {
                string id = p.ReadString(); int width = p.ReadInt(), height = p.ReadInt(); byte[] data = p.ReadByteArray();
                // Each id may be at most 128 chars, each side 1..256, the area at most 65536
                // (256×256 passes exactly), and the data at most 2096128 bytes.
                if (id.Length > 128 || width < 1 || height < 1 || width > 256 || height > 256 || (long)width * height > 65536L || data.Length > 2096128)
                    throw new InvalidDataException("Invalid native payment image.");
                images[i] = new NativeImage { Id = id, Width = width, Height = height, Data = data };
            }
            // Duplicate ids (ordinal) would let one inventory be written twice, so they fail
            // decoding.
            if (images.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != count)
                throw new InvalidDataException("Aliased native payment source.");
            return images;
        }
        internal void Bind(string source, byte[] before, byte[] after)
        {
            NativeImage[] b = Decode(before), a = Decode(after);
            // Both images must list the same inventories in the same order with the same sizes. A
            // later Bind replaces the pair but leaves confirmed untouched.
            if (!b.Select(e => e.Id + ":" + e.Width + ":" + e.Height).SequenceEqual(
                    a.Select(e => e.Id + ":" + e.Width + ":" + e.Height)))
                throw new InvalidDataException("Native source changed in payment image.");
            bindings[source] = (b, a);
        }
        /// <summary>
        /// Null unless the local player's ID matches actor, so player entries belonging to another
        /// character never resolve.
        /// </summary>
        private Player Actor => Player.m_localPlayer && Player.m_localPlayer.GetPlayerID()
            .ToString(CultureInfo.InvariantCulture) == actor ? Player.m_localPlayer : null;
        /// <summary>
        /// Strips the six-character "chest:" prefix. Ids without it give null.
        /// </summary>
        private Container Chest(string id) => id.StartsWith("chest:", StringComparison.Ordinal)
            ? NativeChestIdentity.Container(id.Substring(6), true) : null;
        private Inventory Inventory(NativeImage image)
        {
            // A "player:" id for a different actor falls through to Chest and yields null.
            if (image.Id == "player:" + actor) return Actor ? Actor.GetInventory() : null;
            Container chest = Chest(image.Id);
            return chest ? chest.GetInventory() : null;
        }

        private bool Unbound(string reason) { BindingFailure = reason; return false; }
        /// <summary>
        /// Checks, in this order, the world, the binding, and player presence, then for each
        /// unconfirmed entry: that the inventory resolves, that the chest is owned and loaded
        /// (m_lastRevision not uint.MaxValue), and that the layout fits. The first failure sets
        /// BindingFailure and returns false; success leaves it empty.
        /// </summary>
        public bool IsBound(string source)
        {
            BindingFailure = "";
            if (world != NativeChestIdentity.World) return Unbound("WorldMismatch");
            if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair)) return Unbound("UnknownSource");
            if (pair.Before.Any(e => e.Id.StartsWith("player:", StringComparison.Ordinal)) && Actor == null)
                return Unbound("PlayerUnavailable");
            for (int i = 0; i < pair.Before.Length; i++)
            {
                NativeImage image = pair.Before[i];
                // Confirmed entries need no live inventory, so they are not checked.
                if (EntryConfirmed(source, image)) continue;
                Inventory inventory = Inventory(image);
                if (inventory == null) return Unbound("InventoryUnavailable:" + image.Id);
                if (image.Id.StartsWith("chest:", StringComparison.Ordinal))
                {
                    Container chest = Chest(image.Id);
                    if (!chest.m_nview.IsOwner()) return Unbound("ChestNotOwned:" + image.Id);
                    if (chest.m_lastRevision == uint.MaxValue) return Unbound("ChestNotLoaded:" + image.Id);
                }
                // If the live size differs from the stored size, the live bytes must still equal
                // the before or after image. Both images must then reload byte for byte and put
                // every item inside the live grid, with no two items sharing a position. Example:
                // an item at (7,3) fails against a live 8×3 inventory, since y 3 ≥ height 3.
                if (inventory.GetWidth() != image.Width || inventory.GetHeight() != image.Height)
                {
                    byte[] live = Bytes(inventory);
                    if (!live.SequenceEqual(image.Data) && !live.SequenceEqual(pair.After[i].Data)) return Unbound("LayoutImageConflict:" + image.Id);
                    foreach (NativeImage candidate in new[] { image, pair.After[i] })
                    {
                        Inventory resized = candidate.Load();
                        if (!Bytes(resized).SequenceEqual(candidate.Data) ||
                            resized.GetAllItems().Any(item => item.m_gridPos.x < 0 || item.m_gridPos.y < 0 ||
                            item.m_gridPos.x >= inventory.GetWidth() || item.m_gridPos.y >= inventory.GetHeight()) ||
                            resized.GetAllItems().GroupBy(item => item.m_gridPos).Any(group => group.Count() != 1))
                            return Unbound("LayoutCannotFit:" + image.Id);
                    }
                }
            }
            return true;
        }

        internal IEnumerable<Container> RecoveryChests(string source)
        {
            // Lazy: chest resolution and confirmation are evaluated only when the caller
            // enumerates.
            if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair)) yield break;
            foreach (NativeImage image in pair.Before)
            {
                if (!image.Id.StartsWith("chest:", StringComparison.Ordinal) ||
                    EntryConfirmed(source, image)) continue;
                Container chest = Chest(image.Id);
                if (chest && chest.m_nview && chest.m_nview.IsValid()) yield return chest;
            }
        }

        /// <summary>
        /// Compares by reference against every before entry, confirmed ones included.
        /// </summary>
        internal bool Contains(string source, Inventory inventory) => bindings.TryGetValue(source, out var pair)
            && pair.Before.Any(e => Inventory(e) == inventory);
        /// <summary>
        /// Confirmed entries are skipped; an entry that no longer resolves yields null.
        /// </summary>
        internal IEnumerable<Inventory> Inventories(string source) => bindings.TryGetValue(source, out var pair)
            ? pair.Before.Where(e => !EntryConfirmed(source, e)).Select(Inventory) : Enumerable.Empty<Inventory>();

        public byte[] Capture(string source)
        {
            if (!IsBound(source)) throw new InvalidOperationException("Native payment owner unavailable.");
            (NativeImage[] before, NativeImage[] after) pair = bindings[source];
            // Confirmed entries contribute a copy of their after image without reading the live
            // inventory.
            NativeImage[] current = pair.before.Select((e, i) => EntryConfirmed(source, e)
                ? pair.after[i].Copy() : new NativeImage { Id = e.Id, Width = e.Width, Height = e.Height,
                    Data = Bytes(Inventory(e)) }).ToArray();
            // If every entry equals its before or after image, the result collapses to one stored
            // image. All after gives Encode(after); any mix gives Encode(before), so entry 0 at
            // after with entry 1 at before returns the before image. Otherwise the live bytes are
            // returned.
            if (current.Select((e, i) => e.Data.SequenceEqual(pair.before[i].Data) ||
                    e.Data.SequenceEqual(pair.after[i].Data)).All(ok => ok))
            {
                return current.Select((e, i) => e.Data.SequenceEqual(pair.after[i].Data)).All(ok => ok)
                    ? Encode(pair.after) : Encode(pair.before);
            }
            return Encode(current);
        }

        private void RequireForeignUnlocked(string source)
        {
            // Throws rather than writes when any unconfirmed entry's inventory is reported held by
            // another product.
            foreach (NativeImage image in bindings[source].After)
            {
                if (EntryConfirmed(source, image)) continue;
                if (NativeInventoryGuards.ForeignInventoryHeld(Inventory(image), true))
                    throw new InvalidOperationException("Native payment inventory is held by another product; recovery deferred.");
            }
        }
        public void Apply(string source, byte[] bytes)
        {
            // Only the exact encoded after image bound for this source is accepted.
            if (!IsBound(source) || !bytes.SequenceEqual(Encode(bindings[source].After)))
                throw new InvalidOperationException("Native payment image unavailable.");
            RequireForeignUnlocked(source);
            (NativeImage[] before, NativeImage[] after) pair = bindings[source];
            // Applying stays true across all writes and is reset in finally. If an entry throws,
            // the entries written before it stay written.
            NativeInventoryGuards.Applying = true;
            try
            {
                for (int i = 0; i < pair.after.Length; i++)
                {
                    NativeImage image = pair.after[i];
                    if (EntryConfirmed(source, image)) continue;
                    // Rechecked before each entry, so a hold that appears after earlier entries
                    // were written stops the rest.
                    RequireForeignUnlocked(source);
                    Inventory target = Inventory(image); byte[] actual = Bytes(target);
                    // Entries already at the after image are skipped, so calling Apply again after
                    // a partial failure resumes.
                    if (actual.SequenceEqual(image.Data)) continue;
                    // Any state other than the before or after image means the inventory changed
                    // since binding.
                    if (!actual.SequenceEqual(pair.before[i].Data))
                        throw new InvalidOperationException("Native payment source changed before apply.");
                    Inventory loaded = pair.before[i].Load();
                    // The before image must reload to identical bytes before its items serve as
                    // the payment reference.
                    if (!Bytes(loaded).SequenceEqual(pair.before[i].Data))
                        throw new InvalidOperationException("Native payment image does not load back exactly.");
                    List<ItemDrop.ItemData> sourceItems = loaded.GetAllItems();
                    List<ItemDrop.ItemData> imageItems = image.Load().GetAllItems();
                    ItemDrop.ItemData[] before = target.GetAllItems().ToArray();
                    // The before and after items are passed as ImageItem arrays keyed by row-major
                    // slot and a stack-one identity. The accessors read and set stack counts on
                    // the live items.
                    ImagePayment.Apply(target.GetAllItems(), Items(sourceItems, image.Width), Items(imageItems, image.Width), imageItems,
                        item => Slot(item, image.Width), Identity, item => item.m_stack,
                        (item, count) => item.m_stack = count);
                    BeforeChanged?.Invoke(source, target, before);
                    target.Changed(refreshCraftingOnly: false, false);
                }
            }
            finally { NativeInventoryGuards.Applying = false; }
        }
        /// <summary>
        /// Builds a replacement binding without touching the current one. Unchanged player entries
        /// and entries still at their before image are copied; each changed entry gets the live
        /// bytes as its new before and the same payment replayed on them as its new after. The
        /// caller installs the result through Rebind.
        /// </summary>
        public bool TryRebase(string source, out byte[] before, out byte[] after)
        {
            before = after = null;
            if (!rebaseUnpaid || !IsBound(source)) return false;
            (NativeImage[] before, NativeImage[] after) pair = bindings[source];
            NativeImage[] nextBefore = new NativeImage[pair.before.Length];
            NativeImage[] nextAfter = new NativeImage[pair.after.Length];
            try
            {
                for (int i = 0; i < pair.before.Length; i++)
                {
                    NativeImage image = pair.before[i];
                    // Must run before EntryConfirmed, which also reports an unchanged player as
                    // confirmed and would otherwise abort the rebase.
                    if (UnchangedPlayer(source, image))
                    { nextBefore[i] = image.Copy(); nextAfter[i] = pair.after[i].Copy(); continue; }
                    // A confirmed entry cannot be rebased, so the whole rebase fails.
                    if (EntryConfirmed(source, image)) return false;
                    byte[] current = Bytes(Inventory(image));
                    if (current.SequenceEqual(image.Data))
                    { nextBefore[i] = image.Copy(); nextAfter[i] = pair.after[i].Copy(); continue; }
                    // The live bytes keep the bound width and height; round-trip checks below
                    // reject bytes that do not reload exactly.
                    NativeImage live = new NativeImage { Id = image.Id, Width = image.Width,
                        Height = image.Height, Data = current };
                    if (!Bytes(live.Load()).SequenceEqual(current)) return false;
                    Inventory liveInventory = live.Load(), snapshotInventory = image.Load();
                    if (!Bytes(snapshotInventory).SequenceEqual(image.Data)) return false;
                    List<ItemDrop.ItemData> imageItems = pair.after[i].Load().GetAllItems();
                    ImagePayment.Apply(liveInventory.GetAllItems(), Items(snapshotInventory.GetAllItems(), live.Width), Items(imageItems, live.Width), imageItems,
                        item => Slot(item, live.Width), Identity, item => item.m_stack,
                        (item, count) => item.m_stack = count);
                    NativeImage applied = new NativeImage { Id = live.Id, Width = live.Width,
                        Height = live.Height, Data = Bytes(liveInventory) };
                    if (!Bytes(applied.Load()).SequenceEqual(applied.Data)) return false;
                    nextBefore[i] = live; nextAfter[i] = applied;
                }
            }
            catch (InvalidOperationException) { return false; }
            before = Encode(nextBefore); after = Encode(nextAfter);
            return true;
        }
        public void Rebind(string source, byte[] before, byte[] after)
        {
            // Rebind installs the images through Bind, so the same decode and shape checks apply.
            if (!rebaseUnpaid) throw new InvalidOperationException("Native payment cannot be rebased.");
            Bind(source, before, after);
        }
        /// <summary>
        /// Row-major index: gridPos (3,2) at width 8 gives 2*8+3 = 19.
        /// </summary>
        private static int Slot(ItemDrop.ItemData item, int width) => item.m_gridPos.y * width + item.m_gridPos.x;
        private static ImageItem[] Items(List<ItemDrop.ItemData> items, int width)
            => items.Select(item => new ImageItem(Slot(item, width), Identity(item), item.m_stack)).ToArray();
        private static byte[] Identity(ItemDrop.ItemData item)
        {
            // Stack is forced to 1, so two stacks of the same item differ only in count and not in
            // identity bytes.
            ItemDrop.ItemData value = item.Clone(); value.m_stack = 1;
            ZPackage package = new ZPackage(); global::Burrow.Shared.ItemPacket.Write(package, value);
            return package.GetArray();
        }
        public bool ReceiptConfirmed(string source)
        {
            if (confirmed.Contains(source)) return true;
            // The source is cached only when the world matches, the actor is present if there is a
            // player entry, and every before entry is confirmed.
            if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair) ||
                world != NativeChestIdentity.World || pair.Before.Any(e => e.Id.StartsWith("player:", StringComparison.Ordinal)) && Actor == null)
                return false;
            if (!pair.Before.All(e => EntryConfirmed(source, e))) return false;
            confirmed.Add(source);
            return true;
        }
        private bool UnchangedPlayer(string source, NativeImage image)
        {
            // With rebasing enabled, the actor's player entry counts as confirmed when its before
            // and after bytes are identical, since no write is needed.
            if (!rebaseUnpaid || image.Id != "player:" + actor ||
                !bindings.TryGetValue(source, out var pair)) return false;
            int index = Array.FindIndex(pair.Before, e => e.Id == image.Id);
            return index >= 0 && pair.Before[index].Data.SequenceEqual(pair.After[index].Data);
        }
        private bool EntryConfirmed(string source, NativeImage image)
        {
            if (confirmed.Contains(source) || UnchangedPlayer(source, image)) return true;
            string key = "burrow.receipt." + source;
            // A player entry needs "1" in custom data and no pending unsaved receipt. A chest
            // entry needs "1" under the same key in its ZDO.
            return image.Id == "player:" + actor
                ? !unsavedPlayerReceipts.Contains(source) && Actor is Player player &&
                    player.m_customData.TryGetValue(key, out string marker) && marker == "1"
                : Chest(image.Id) is Container chest && chest && chest.m_nview.GetZDO().GetString(key, "") == "1";
        }
        public void Save(string source)
        {
            // Chests are handled first, then the player, and finally ReceiptConfirmed must hold,
            // or IOException is thrown.
            if (!IsBound(source)) throw new InvalidOperationException("Native source changed before save.");
            RequireForeignUnlocked(source);
            (NativeImage[] before, NativeImage[] after) pair = bindings[source];
            string key = "burrow.receipt." + source;
            var chests = pair.after.Where(e => e.Id.StartsWith("chest:", StringComparison.Ordinal) && !EntryConfirmed(source, e));
            foreach (NativeImage image in chests)
            {
                Container chest = Chest(image.Id);
                chest.Save();
                // A missing item array reads as empty and fails unless the image data is also
                // empty. The marker is written only after the saved bytes match.
                if (!(chest.m_nview.GetZDO().GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()).SequenceEqual(image.Data))
                    throw new IOException("Native chest save did not retain payment.");
                WriteKeys(chest, zdo => zdo.Set(key, "1"));
            }
            if (pair.after.Any(e => e.Id == "player:" + actor && !EntryConfirmed(source, e)))
            {
                // Added before the marker is set and removed only after profile.Save succeeds, so
                // a failed save leaves the marker ignored by EntryConfirmed.
                unsavedPlayerReceipts.Add(source);
                Actor.m_customData[key] = "1";
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                profile.SavePlayerData(Actor);
                if (!profile.Save()) throw new IOException("Native character save failed.");
                unsavedPlayerReceipts.Remove(source);
            }
            if (!ReceiptConfirmed(source)) throw new IOException("Native payment receipt is incomplete.");
        }
        internal bool Permitted(string source, float radius)
        {
            // Needs a bound source and an actor that is alive and not teleporting. Every before
            // chest entry must then lie within radius (straight-line distance) and be usable for
            // reach.
            if (!IsBound(source) || Actor == null || Actor.IsDead() || Actor.IsTeleporting()) return false;
            // Applying is set for the scan and reset in finally.
            NativeInventoryGuards.Applying = true;
            try
            {
                return bindings[source].Before.Where(e => e.Id.StartsWith("chest:", StringComparison.Ordinal)).All(e =>
                {
                    Container chest = Chest(e.Id);
                    return Vector3.Distance(Actor.transform.position, chest.transform.position) <= radius &&
                        Burrow.Core.ContainerScan.IsUsable(chest, Burrow.Core.ContainerUse.Reach);
                });
            }
            finally { NativeInventoryGuards.Applying = false; }
        }
        internal static void WriteKeys(Container chest, Action<ZDO> write)
        {
            // If the owner's m_lastRevision was current before the write, it is advanced to the
            // new revision, so a key written here does not leave the chest's recorded revision
            // behind its ZDO.
            ZDO zdo = chest.m_nview.GetZDO(); uint before = zdo.DataRevision;
            write(zdo);
            if (chest.m_nview.IsOwner() && chest.m_lastRevision == before) chest.m_lastRevision = zdo.DataRevision;
            HoldChanged?.Invoke(chest);
        }
        internal void Hold(string source, bool decided, double seconds = 10)
        {
            if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair)) return;
            foreach (NativeImage image in pair.Before.Where(e => e.Id.StartsWith("chest:", StringComparison.Ordinal) && !EntryConfirmed(source, e)))
            {
                Container chest = Chest(image.Id); if (chest && chest.m_nview.IsOwner())
                    WriteKeys(chest, zdo => { zdo.Set(HoldKey, source); zdo.Set(HoldUntil, decided ? 0 : DateTime.UtcNow.AddSeconds(seconds).Ticks); });
            }
        }
        /// <summary>
        /// Returns true when the chest's hold no longer names source. Returns false for a
        /// mismatched world, an unbound source, an invalid chest, a chest this client does not own,
        /// or a ZDO that matches no bound chest id.
        /// </summary>
        internal bool ReleaseObserved(Container chest, string source)
        {
            if (world != NativeChestIdentity.World || !bindings.TryGetValue(source, out var pair)) return false;
            if (!chest || !chest.m_nview || !chest.m_nview.IsValid()) return false;
            var view = chest.m_nview; var zdo = view.GetZDO();
            if (zdo == null) return false;
            if (zdo.GetString(HoldKey, "") != source) return true;
            if (!view.IsOwner()) return false;
            string identity = null;
            foreach (var image in pair.Before)
                if (image.Id.StartsWith("chest:", StringComparison.Ordinal))
                {
                    string candidate = image.Id.Substring(6);
                    // The chest's ZDO is matched against bound ids either by its address or by
                    // NativeChestIdentity.Matches.
                    if (NativeChestIdentity.Address(zdo) == candidate || NativeChestIdentity.Matches(zdo, candidate))
                    { identity = candidate; break; }
                }
            if (identity == null) return false;
            WriteKeys(chest, current =>
            {
                // Conditions are checked again inside the write against the same net view and the
                // current ZDO, so nothing is cleared if ownership, world or hold changed.
                if (ReferenceEquals(chest.m_nview, view) && view.IsValid() && view.IsOwner() &&
                    world == NativeChestIdentity.World && current.GetString(HoldKey, "") == source &&
                    (NativeChestIdentity.Address(current) == identity || NativeChestIdentity.Matches(current, identity)))
                { current.Set(HoldKey, ""); current.Set(HoldUntil, 0L); }
            });
            // Re-read after the write, because the delegate may have declined to clear.
            return view.GetZDO().GetString(HoldKey, "") != source;
        }
        internal void Release(string source)
        {
            if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair)) return;
            if (!pair.Before.Any(e => e.Id.StartsWith("chest:", StringComparison.Ordinal))) return;
            // Returns early when no chest is bound or NativeReleaseGuard reports that no hold may
            // exist.
            if (!NativeReleaseGuard.MayHaveHold(source)) return;
            foreach (NativeImage image in pair.Before.Where(e => e.Id.StartsWith("chest:", StringComparison.Ordinal)))
            {
                Container chest = Chest(image.Id);
                // Clears only owned chests whose hold still names this source, leaving other
                // sources' holds alone.
                if (chest && chest.m_nview.IsOwner() && chest.m_nview.GetZDO().GetString(HoldKey, "") == source)
                    WriteKeys(chest, zdo => { zdo.Set(HoldKey, ""); zdo.Set(HoldUntil, 0L); });
            }
        }
    }
}
