using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using Burrow.Core;
using Burrow.Shared;
using UnityEngine;

namespace Burrow.Resources;

/// <summary>
/// Keeps a before and after image of every inventory a payment touches, keyed by payment source,
/// and checks, applies, saves and confirms that payment against the live player bag and chests.
/// </summary>
internal sealed class NativeBundleStore : IInventoryImageStore, IInventoryCheckpointStore, IInventoryRecoveryDiagnostics, IInventoryImageRebase
{
    internal const string HoldKey = "burrow.resource-hold";
    internal const string HoldUntil = "burrow.resource-hold-until";
    private readonly long world;
    private readonly string actor;
    private readonly bool rebaseUnpaid;
    internal System.Action<string, Inventory, IReadOnlyList<ItemDrop.ItemData>> BeforeChanged;
    private double nextDiagnostic;
    /// <summary>
    /// Warnings are throttled to at most one every 10 seconds of real time, so repeated calls
    /// inside that window are dropped silently.
    /// </summary>
    public void RecoveryRequired(string code)
    {
        if (Time.realtimeSinceStartupAsDouble < nextDiagnostic) return;
        nextDiagnostic = Time.realtimeSinceStartupAsDouble + 10;
        Plugin.Log.LogWarning("Burrow native inventory recovery: " + code);
    }

    private readonly Dictionary<string, (NativeImage[] Before, NativeImage[] After)> bindings = new();
    private readonly HashSet<string> confirmed = new(StringComparer.Ordinal);
    private readonly HashSet<string> unsavedPlayerReceipts = new(StringComparer.Ordinal);
    internal NativeBundleStore(InventoryDecisionJournal journal, long world, string actor,
        bool rebaseUnpaid = false)
    {
        this.world = world;
        this.actor = actor;
        this.rebaseUnpaid = rebaseUnpaid;
        // Every journalled payment is rebound on startup. A committed record marks the player
        // receipt as unsaved until a later Save writes the character profile again.
        foreach (InventoryDecisionRecord record in journal.Snapshot())
        {
            Bind(record.Source, record.Before, record.After);
            if (record.State == InventoryDecision.Committed)
                unsavedPlayerReceipts.Add(record.Source);
        }
    }

    internal static byte[] Bytes(Inventory inventory)
    {
        ZPackage package = new();
        inventory.Save(package);
        return package.GetArray();
    }

    /// <summary>
    /// Format is a version int of 1, then a count, then id, width, height and data per image.
    /// Decode reads exactly this layout back.
    /// </summary>
    internal static byte[] Encode(NativeImage[] images)
    {
        ZPackage package = new();
        package.Write(1);
        package.Write(images.Length);
        foreach (NativeImage image in images)
        {
            package.Write(image.Id);
            package.Write(image.Width);
            package.Write(image.Height);
            package.Write(image.Data);
        }

        return package.GetArray();
    }

    private static NativeImage[] Decode(byte[] bytes)
    {
        ZPackage package = new(bytes);
        if (package.ReadInt() != 1) throw new InvalidDataException("Unknown native payment image.");
        int count = package.ReadInt();
        // Payments span between 1 and 32 inventories. Each grid is at most 256 by 256 and 65536
        // cells in total, for example 8 by 4 is 32 cells.
        if (count is < 1 or > 32) throw new InvalidDataException("Payment inventory bound.");
        NativeImage[] images = new NativeImage[count];
        for (int index = 0; index < count; index++)
        {
            string id = package.ReadString();
            int width = package.ReadInt();
            int height = package.ReadInt();
            byte[] data = package.ReadByteArray();
            if (id.Length > 128 || width is < 1 or > 256 ||
                height is < 1 or > 256 ||
                (long)width * height > 65536L ||
                data.Length > 2096128)
                throw new InvalidDataException("Invalid native payment image.");
            images[index] = new NativeImage { Id = id, Width = width, Height = height, Data = data };
        }

        // Two images with the same id would let one inventory be paid twice, so duplicate ids are
        // rejected.
        if (images.Select(image => image.Id).Distinct(StringComparer.Ordinal).Count() != count)
            throw new InvalidDataException("Aliased native payment source.");
        return images;
    }

    internal void Bind(string source, byte[] before, byte[] after)
    {
        NativeImage[] beforeImages = Decode(before);
        NativeImage[] afterImages = Decode(after);
        // The before and after lists must name the same inventories with the same sizes in the
        // same order, because the code pairs them by index.
        if (!beforeImages.Select(image => image.Id + ":" + image.Width + ":" + image.Height)
            .SequenceEqual(afterImages.Select(image => image.Id + ":" + image.Width + ":" + image.Height)))
            throw new InvalidDataException("Native source changed in payment image.");
        bindings[source] = (beforeImages, afterImages);
    }

    /// <summary>
    /// Resolves to the local player only when its id matches the actor string, and to null
    /// otherwise.
    /// </summary>
    private Player Actor => Player.m_localPlayer && Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture)
        == actor ? Player.m_localPlayer : null;

    private Container Chest(string id) => id.StartsWith("chest:", StringComparison.Ordinal)
        ? NativeChestIdentity.Container(id[6..])
        : null;

    private Inventory Inventory(NativeImage image)
    {
        if (image.Id == "player:" + actor) return Actor ? Actor.GetInventory() : null;
        Container chest = Chest(image.Id);
        return chest ? chest.GetInventory() : null;
    }

    public bool IsBound(string source)
    {
        // A payment is bound only in the same world, and when it has a player entry, only while
        // that actor is present. Each unconfirmed inventory must exist, keep its grid size, and be
        // a chest this peer owns.
        if (NativeChestIdentity.World != world ||
            !bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair) ||
            bindings[source].Item1.Any(image => image.Id.StartsWith("player:", StringComparison.Ordinal)) && !Actor)
            return false;
        foreach (NativeImage image in pair.Before)
        {
            if (EntryConfirmed(source, image)) continue;
            Inventory inventory = Inventory(image);
            if (inventory == null || inventory.GetWidth() != image.Width || inventory.GetHeight() != image.Height)
                return false;
            if (image.Id.StartsWith("chest:", StringComparison.Ordinal) && !Chest(image.Id).m_nview.IsOwner())
                return false;
        }

        return true;
    }

    internal bool Contains(string source, Inventory inventory) =>
        bindings.TryGetValue(source, out (NativeImage[] before, NativeImage[] after) pair) && pair.before.Any(image => Inventory(image) == inventory);

    internal IEnumerable<Inventory> Inventories(string source) =>
        bindings.TryGetValue(source, out (NativeImage[] before, NativeImage[] after) pair) ? pair.before.Where(image => !EntryConfirmed(source, image)).Select(Inventory) : Enumerable.Empty<Inventory>();

    public byte[] Capture(string source)
    {
        if (!IsBound(source)) throw new InvalidOperationException("Native payment owner unavailable.");
        (NativeImage[] before, NativeImage[] after) = bindings[source];
        // Confirmed entries count as their after image. Others are read live.
        NativeImage[] images = before.Select((image, index) => EntryConfirmed(source, image)
            ? after[index].Copy()
            : new NativeImage { Id = image.Id, Width = image.Width, Height = image.Height, Data = Bytes(Inventory(image)) })
            .ToArray();
        // If every inventory matches either its before or its after image, the stored set is
        // returned. That is the full after set only when all of them match after, otherwise the
        // before set. Any other mix returns the live mixture.
        if (images.Select((image, index) => image.Data.SequenceEqual(before[index].Data) ||
                image.Data.SequenceEqual(after[index].Data)).All(ok => ok))
            return Encode(images.Select((image, index) => image.Data.SequenceEqual(after[index].Data))
                .All(ok => ok) ? after : before);
        return Encode(images);
    }

    private void RequireForeignUnlocked(string source)
    {
        foreach (NativeImage image in bindings[source].After)
            if (!EntryConfirmed(source, image) && NativeInventoryGuards.ForeignInventoryHeld(Inventory(image), true))
                throw new InvalidOperationException("Native payment inventory is held by another product; recovery deferred.");
    }

    public void Apply(string source, byte[] bytes)
    {
        // Only the exact after set recorded by Bind can be applied.
        if (!IsBound(source) || !bytes.SequenceEqual(Encode(bindings[source].After)))
            throw new InvalidOperationException("Native payment image unavailable.");
        RequireForeignUnlocked(source);
        (NativeImage[] before, NativeImage[] after) = bindings[source];
        NativeInventoryGuards.Applying = true;
        try
        {
            for (int outer = 0; outer < after.Length; outer++)
            {
                NativeImage image = after[outer];
                if (EntryConfirmed(source, image)) continue;
                // Checked again before each inventory, because another product may take a hold
                // between iterations.
                RequireForeignUnlocked(source);
                Inventory inventory = Inventory(image);
                byte[] current = Bytes(inventory);
                // An inventory already at its after image is skipped, which makes a repeated Apply
                // a no-op for it. Otherwise it must still match the before image exactly.
                if (!current.SequenceEqual(image.Data))
                {
                    if (!current.SequenceEqual(before[outer].Data))
                        throw new InvalidOperationException("Native payment source changed before apply.");
                    // The before image must load back to identical bytes, or the item matching by
                    // slot and identity would not hold.
                    Inventory exact = before[outer].Load();
                    if (!Bytes(exact).SequenceEqual(before[outer].Data))
                        throw new InvalidOperationException("Native payment image does not load back exactly.");
                    List<ItemDrop.ItemData> participants = exact.GetAllItems();
                    List<ItemDrop.ItemData> target = image.Load().GetAllItems();
                    // Items are copied before the change so BeforeChanged sees what the inventory
                    // held before ImagePayment edits it.
                    ItemDrop.ItemData[] removed = inventory.GetAllItems().ToArray();
                    ImagePayment.Apply(
                        inventory.GetAllItems(),
                        Items(participants, image.Width),
                        Items(target, image.Width),
                        target,
                        item => Slot(item, image.Width),
                        Identity,
                        item => item.m_stack,
                        (item, stack) => item.m_stack = stack);
                    BeforeChanged?.Invoke(source, inventory, removed);
                    inventory.Changed(false, false);
                }
            }
        }
        finally
        {
            NativeInventoryGuards.Applying = false;
        }
    }

    /// <summary>
    /// Carries an unpaid payment onto the current live contents. The same change from before to
    /// after is replayed onto what is there now. Returns false if any entry is already confirmed or
    /// any image does not round-trip exactly.
    /// </summary>
    public bool TryRebase(string source, out byte[] before, out byte[] after)
    {
        before = after = null;
        if (!rebaseUnpaid || !IsBound(source)) return false;
        (NativeImage[] originalBefore, NativeImage[] target) = bindings[source];
        NativeImage[] current = new NativeImage[originalBefore.Length];
        NativeImage[] currentAfter = new NativeImage[target.Length];
        try
        {
            for (int index = 0; index < originalBefore.Length; index++)
            {
                NativeImage image = originalBefore[index];
                if (EntryConfirmed(source, image)) return false;
                byte[] live = Bytes(Inventory(image));
                // An inventory that is unchanged since binding keeps its original pair.
                if (live.SequenceEqual(image.Data))
                {
                    current[index] = image.Copy();
                    currentAfter[index] = target[index].Copy();
                    continue;
                }

                NativeImage ancestor = new()
                {
                    Id = image.Id, Width = image.Width,
                    Height = image.Height, Data = live,
                };
                Inventory rebased = ancestor.Load();
                if (!Bytes(rebased).SequenceEqual(live)) return false;
                Inventory exact = image.Load();
                if (!Bytes(exact).SequenceEqual(image.Data)) return false;
                List<ItemDrop.ItemData> participants = target[index].Load().GetAllItems();
                // The change from the original before to the target is applied to the live items,
                // producing the new after image.
                ImagePayment.Apply(rebased.GetAllItems(),
                    Items(exact.GetAllItems(), ancestor.Width),
                    Items(participants, ancestor.Width), participants,
                    item => Slot(item, ancestor.Width), Identity,
                    item => item.m_stack, (item, stack) => item.m_stack = stack);
                NativeImage repeat = new()
                {
                    Id = ancestor.Id, Width = ancestor.Width,
                    Height = ancestor.Height, Data = Bytes(rebased),
                };
                // A rebased after image that does not load back exactly would fail the checks in
                // Apply later, so it is refused here.
                if (!Bytes(repeat.Load()).SequenceEqual(repeat.Data)) return false;
                current[index] = ancestor;
                currentAfter[index] = repeat;
            }
        }
        catch (InvalidOperationException) { return false; }

        before = Encode(current);
        after = Encode(currentAfter);
        return true;
    }

    public void Rebind(string source, byte[] before, byte[] after)
    {
        if (!rebaseUnpaid) throw new InvalidOperationException("Native payment cannot be rebased.");
        Bind(source, before, after);
    }

    /// <summary>
    /// Row-major slot index, for example position (3,2) in a width of 8 is slot 19.
    /// </summary>
    private static int Slot(ItemDrop.ItemData item, int width) => item.m_gridPos.y * width + item.m_gridPos.x;

    private static ImageItem[] Items(List<ItemDrop.ItemData> items, int width) =>
        items.Select(item => new ImageItem(Slot(item, width), Identity(item), item.m_stack)).ToArray();

    /// <summary>
    /// Identity is the item serialized as a stack of 1, so stacks that differ only in count compare
    /// equal.
    /// </summary>
    private static byte[] Identity(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData unit = item.Clone();
        unit.m_stack = 1;
        ZPackage package = new();
        ItemPacket.Write(package, unit);
        return package.GetArray();
    }

    public bool ReceiptConfirmed(string source)
    {
        if (confirmed.Contains(source)) return true;
        if (!bindings.TryGetValue(source, out (NativeImage[] Before, NativeImage[] After) pair) ||
            NativeChestIdentity.World != world ||
            bindings[source].Item1.Any(image => image.Id.StartsWith("player:", StringComparison.Ordinal)) && !Actor)
            return false;
        if (!pair.Before.All(image => EntryConfirmed(source, image))) return false;
        confirmed.Add(source);
        return true;
    }

    /// <summary>
    /// The player receipt lives in the character's custom data and counts only after a successful
    /// profile save. A chest receipt lives on the chest's ZDO.
    /// </summary>
    private bool EntryConfirmed(string source, NativeImage image)
    {
        if (confirmed.Contains(source)) return true;
        string key = "burrow.receipt." + source;
        return image.Id == "player:" + actor
            ? !unsavedPlayerReceipts.Contains(source) && Actor &&
              Actor.m_customData.TryGetValue(key, out string value) && value == "1"
            : Chest(image.Id) &&
              Chest(image.Id).m_nview.GetZDO().GetString(key, "") == "1";
    }

    public void Save(string source)
    {
        if (!IsBound(source)) throw new InvalidOperationException("Native source changed before save.");
        RequireForeignUnlocked(source);
        (NativeImage[] before, NativeImage[] after) = bindings[source];
        string key = "burrow.receipt." + source;
        // Each chest is saved first and its stored items must equal the after image before the
        // receipt key is written. A failed save therefore never leaves a receipt behind.
        foreach (NativeImage image in after.Where(image => image.Id.StartsWith("chest:", StringComparison.Ordinal) && !EntryConfirmed(source, image)))
        {
            Container chest = Chest(image.Id);
            chest.Save();
            if (!chest.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null).SequenceEqual(image.Data))
                throw new IOException("Native chest save did not retain payment.");
            WriteKeys(chest, zdo => zdo.Set(key, "1"));
        }

        if (after.Any(image => image.Id == "player:" + actor && !EntryConfirmed(source, image)))
        {
            // The unsaved mark is set before the write and cleared only after profile.Save
            // succeeds. If the save throws, the receipt is not trusted.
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
        // Applying is set during the checks so NativeInventoryGuards treats the scan as this
        // store's own access.
        if (!IsBound(source) || !Actor || Actor.IsDead() || Actor.IsTeleporting()) return false;
        NativeInventoryGuards.Applying = true;
        try
        {
            return bindings[source].Before.Where(image => image.Id.StartsWith("chest:", StringComparison.Ordinal))
                .All(image =>
                {
                    Container chest = Chest(image.Id);
                    return Vector3.Distance(Actor.transform.position, chest.transform.position) <= radius &&
                        ContainerScan.IsUsable(chest, ContainerUse.Reach);
                });
        }
        finally { NativeInventoryGuards.Applying = false; }
    }


    /// <summary>
    /// Chest.m_lastRevision is advanced only when it matched the revision before the write. This
    /// keeps our own key writes from looking like an outside change, while a change that was
    /// already pending stays visible.
    /// </summary>
    internal static void WriteKeys(Container chest, Action<ZDO> write)
    {
        ZDO zdo = chest.m_nview.GetZDO();
        uint revision = zdo.DataRevision;
        write(zdo);
        if (chest.m_nview.IsOwner() && chest.m_lastRevision == revision)
            chest.m_lastRevision = zdo.DataRevision;
    }

    internal void Hold(string source, bool decided, double seconds = 10)
    {
        if (!bindings.TryGetValue(source, out (NativeImage[] before, NativeImage[] after) pair)) return;
        foreach (NativeImage image in pair.before.Where(image => image.Id.StartsWith("chest:", StringComparison.Ordinal) && !EntryConfirmed(source, image)))
        {
            Container chest = Chest(image.Id);
            if (!chest || !chest.m_nview.IsOwner()) continue;
            WriteKeys(chest, zdo =>
            {
                zdo.Set(HoldKey, source);
                // A decided hold is stored with an expiry of 0, and an undecided one expires after
                // the given number of seconds.
                zdo.Set(HoldUntil, decided ? 0 : DateTime.UtcNow.AddSeconds(seconds).Ticks);
            });
        }
    }

    internal void Release(string source)
    {
        if (!bindings.TryGetValue(source, out (NativeImage[] before, NativeImage[] after) pair)) return;
        // Skipped when no chest is involved or when NativeReleaseGuard reports that no hold can
        // exist. A chest is cleared only while its hold still names this source.
        if (!pair.before.Any(image => image.Id.StartsWith("chest:", StringComparison.Ordinal)) ||
            !NativeReleaseGuard.MayHaveHold(source))
            return;
        foreach (NativeImage image in pair.before.Where(image => image.Id.StartsWith("chest:", StringComparison.Ordinal)))
        {
            Container chest = Chest(image.Id);
            if (!chest || !chest.m_nview.IsOwner()) continue;
            if (chest.m_nview.GetZDO().GetString(HoldKey, "") != source) continue;
            WriteKeys(chest, zdo =>
            {
                zdo.Set(HoldKey, "");
                zdo.Set(HoldUntil, 0L);
            });
        }
    }
}
