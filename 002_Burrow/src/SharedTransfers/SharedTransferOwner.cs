/*
 * Runs the owner side of shared chest transfers for the current world and keeps each decision
 * durable across restarts and owner changes. Handle checks a peer request, replays the chest
 * operation on a loaded copy of the chest inventory inside a thread-static plan scope, then
 * prepares and commits the before and after images through the journal participant. Each decision
 * is also written into the chest's ZDO under a migration key, which Import reads back into the
 * local journal as Decided. Tick reopens the per-world journal, imports owned chests, expires
 * decisions and recommits unfinished ones. RefreshLocks rebuilds the held inventory set after each
 * journal change, and IsLocked reads that set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using Burrow.Core;
using Burrow.Integration;
using Burrow.Resources;
using Burrow.Shared;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace Burrow.SharedTransfers;

/// <summary>
/// Open builds the journal, the bundle store, the store adapter and the participant in that order,
/// and Close disposes the journal and clears all four along with the per-chest caches.
/// </summary>
internal sealed class SharedTransferOwner : IDisposable {
    /// <summary>
    /// ZDO byte-array key holding the chest's encoded list of decision entries; Entries and Import
    /// read it, and DecisionFlushed writes it.
    /// </summary>
    const string MigrationKey = "burrow.shared-decisions.v1";
    /// <summary>
    /// Captured at construction, so Handle and Tick work only when called on the same thread that
    /// built this object.
    /// </summary>
    readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Inventories currently locked; RefreshLocks clears and refills it, and nothing else adds to
    /// it.
    /// </summary>
    readonly HashSet<Inventory> held = new();
    /// <summary>
    /// Chests whose last Import threw; requests on them get Recovery and their inventories stay
    /// held until an Import succeeds and removes them.
    /// </summary>
    readonly HashSet<Container> blocked = new();
    /// <summary>
    /// ZDO DataRevision seen at the last import attempt, whether it succeeded or failed.
    /// </summary>
    readonly Dictionary<Container, uint> importedRevisions = new();
    /// <summary>
    /// State of the ZDO at the last successful import; while it still matches, Import skips
    /// re-reading the entries.
    /// </summary>
    readonly Dictionary<Container, OwnerImportSnapshot<ZDOID>> importedImages = new();
    InventoryDecisionJournal? journal;
    NativeBundleStore? native;
    OwnerStore? store;
    DurableInventoryParticipant? participant;
    long world;
    bool disposed;
    /// <summary>
    /// Set when opening or recovery throws; Open then refuses the same world until the world id
    /// changes or drops to zero.
    /// </summary>
    bool fault;
    /// <summary>
    /// Realtime threshold for the next recovery pass; Close resets it to zero, so a reopened
    /// journal recovers on its first tick.
    /// </summary>
    double nextRecoveryTick;

    /// <summary>
    /// Holds the chest, a loaded copy of its inventory, the decoded request and the reply captured
    /// while one planning run is in progress.
    /// </summary>
    sealed class PlanScope {
        internal Container Chest = null!;
        internal Inventory Inventory = null!;
        internal TransferRequest Request = null!;
        internal TransferReceipt? Reply;
    }

    /// <summary>
    /// Thread-static, so a plan set on one thread is never seen from another; Handle sets it only
    /// around the handler call.
    /// </summary>
    [ThreadStatic]
    static PlanScope? plan;
    /// <summary>
    /// True only while the current thread plans for this chest; PlanningInventory then returns the
    /// loaded copy instead of null.
    /// </summary>
    internal static bool IsPlanning(Container chest) => plan is not null && plan.Chest == chest;
    internal static Inventory? PlanningInventory(Container chest) => IsPlanning(chest) ? plan!.Inventory : null;

    /// <summary>
    /// Builds the receipt from the request's routing fields; outside a plan it does nothing. A
    /// second reply in one plan throws, which Handle turns into Recovery. A null reason becomes
    /// empty text and a null payload an empty array.
    /// </summary>
    internal static void CaptureReply(bool ok, string reason, ZPackage? payload) {
        if (plan is null) return;
        if (plan.Reply is not null) throw new InvalidDataException("Duplicate planner reply.");
        TransferRequest r = plan.Request;
        plan.Reply = new TransferReceipt {
            Root = r.Root, Actor = r.Actor, World = r.World, Chest = r.Chest, Kind = r.Kind,
            Disposition = ok ? TransferDisposition.Applied : TransferDisposition.Denied,
            Reason = reason ?? "", Payload = payload?.GetArray() ?? Array.Empty<byte>()
        };
    }

    /// <summary>
    /// Throws for any thread other than the one that constructed the owner.
    /// </summary>
    void UnityThread() {
        if (Thread.CurrentThread.ManagedThreadId != unityThread) throw new InvalidOperationException("Shared chest operations require Unity Update.");
    }

    /// <summary>
    /// Returns true when a usable journal is open for the requested world. It refuses after
    /// Dispose, for world zero, or when the world differs from NativeChestIdentity.World. A
    /// matching open journal is reused; otherwise everything is closed and rebuilt, and any
    /// exception marks a fault and returns false.
    /// </summary>
    bool Open(long requestedWorld) {
        if (disposed || requestedWorld == 0 || NativeChestIdentity.World != requestedWorld) return false;
        if (journal is not null && world == requestedWorld) return !fault;
        Close();
        world = requestedWorld;
        fault = false;
        try {
            string directory = Path.Combine(Paths.BepInExRootPath, "Burrow.shared-owner");
            // The file name is the hash of the world id written as invariant decimal text, so each
            // world gets its own journal file.
            string name = TransferWire.Hash(world.ToString(CultureInfo.InvariantCulture)) + ".bin";
            journal = new InventoryDecisionJournal(Path.Combine(directory, name), 4096);
            native = new NativeBundleStore(journal, world, "shared-owner", false);
            store = new OwnerStore(this, native);
            // The participant reads realtime seconds, the same clock used for import deadlines and
            // the recovery throttle.
            participant = new DurableInventoryParticipant(journal, store, () => Time.realtimeSinceStartupAsDouble);
            // Records left by an earlier run lock their inventories as soon as the journal opens.
            RefreshLocks();
            return true;
        } catch (Exception e) {
            fault = true;
            Plugin.Log.LogError("Burrow shared chest journal unavailable: " + e.GetType().Name);
            return false;
        }
    }

    static Container? Chest(string id) => NativeChestIdentity.Container(id, true, false);

    /// <summary>
    /// True only when the chest is alive, its network view is valid and locally owned, and the ZDO
    /// owner equals this peer's uid.
    /// </summary>
    static bool Owns(Container? chest) =>
        chest && chest!.m_nview && chest.m_nview.IsValid() && chest.m_nview.IsOwner() && chest.m_nview.GetZDO().GetOwner() == ZNet.GetUID();

    /// <summary>
    /// Recovery carries no payload and marks a request that cannot be decided now rather than one
    /// that was refused.
    /// </summary>
    static TransferReceipt Recovery(TransferRequest request) => new() {
        Root = request.Root, Actor = request.Actor, World = request.World, Chest = request.Chest,
        Kind = request.Kind, Disposition = TransferDisposition.Recovery, Reason = "recovery", Payload = Array.Empty<byte>()
    };

    /// <summary>
    /// Failures in context, ownership or actor checks return Recovery. Malformed requests,
    /// conflicts, ineligibility and stale hashes return Denied. Only a committed decision returns
    /// the planner's receipt.
    /// </summary>
    internal OperationExecution<TransferReceipt> Handle(PeerCommandContext? context, OwnerCommand command) {
        UnityThread();
        TransferRequest? request = command?.Request;
        if (request is null) return OperationExecution<TransferReceipt>.Rejected("bad");
        // Remote contexts need a verified server connection, and both session and identity must
        // belong to the request's world.
        if (context is null || (!context.IsLocal && !context.ServerConnectionVerified) || !context.Session.AuthorityReady
            || context.Session.WorldId != request.World || context.Identity is null || context.Identity.WorldId != request.World
            || !Open(request.World))
            return OperationExecution<TransferReceipt>.Success(Recovery(request));
        // The request is re-encoded and decoded before use; any failure in that round trip denies
        // it as bad.
        try { request = TransferWire.Decode(TransferWire.Encode(request)); }
        catch { return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "bad")); }
        // The lookup is told whether the journal already holds a decision for this request's
        // source.
        Container? chest = NativeChestIdentity.Container(request.Chest, journal!.Find(OwnerDecisionCodec.Source(request)) is not null, true);
        if (!Owns(chest))
            return OperationExecution<TransferReceipt>.Success(Recovery(request));
        // The actor must resolve to a player character owned by the sending peer.
        if (!TryActor(request.Actor, command!.SenderPeer, out Player? _, out ZDO? _))
            return OperationExecution<TransferReceipt>.Success(Recovery(request));
        try {
            // A forced import runs before the lookup, so a decision already recorded on the
            // chest's ZDO is found below.
            Import(chest!, true);
            RefreshLocks();
            // A repeated request with the same source is answered from the journal rather than
            // replanned.
            InventoryDecisionRecord? exact = journal!.Find(OwnerDecisionCodec.Source(request));
            if (exact is not null) {
                OwnerDecisionCodec.MetadataValue stored = OwnerDecisionCodec.ReadMetadata(exact.Metadata);
                // Same source but a different request is a conflict, so a reused source can never
                // return another request's receipt.
                if (!OwnerDecisionCodec.SameRequest(stored.Request, request))
                    return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "conflict"));
                // Decided or Committed records are committed again and return the stored receipt
                // only when the state ends as Committed; any other state is answered as aborted.
                if (exact.State is InventoryDecision.Decided or InventoryDecision.Committed) {
                    context.MarkDecisionMade();
                    InventoryDecision recovery = participant!.Commit(exact.Id);
                    Release(exact, recovery);
                    RefreshLocks();
                    return OperationExecution<TransferReceipt>.Success(recovery == InventoryDecision.Committed
                        ? stored.Receipt : Recovery(request));
                }
                return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "aborted"));
            }
            if (blocked.Contains(chest!))
                return OperationExecution<TransferReceipt>.Success(Recovery(request));
            // Denied when the session differs, the chest is ineligible, this owner holds it,
            // another hold exists, or the resource system locks it.
            if (request.Session != context.Session.SessionId || !Eligible(chest!, request, command!.SenderPeer)
                || IsLocked(chest!.GetInventory()!) || NativeInventoryGuards.ForeignHold(chest!.m_nview)
                || (Plugin.Instance?.Resources?.IsLocked(chest!.GetInventory()!) ?? false))
                return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "denied"));
            byte[] before = NativeBundleStore.Bytes(chest!.GetInventory()!);
            using SHA256 sha = SHA256.Create();
            // The requester's expected SHA-256 of the chest bytes must equal the current bytes, so
            // a request planned on an older view is refused as stale.
            if (!sha.ComputeHash(before).AsSpan().SequenceEqual(request.Expected))
                return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "stale"));
            NativeImage snapshot = new NativeImage {
                Id = "chest:" + NativeChestIdentity.Ensure(chest.m_nview.GetZDO(), null), Width = chest.GetInventory()!.GetWidth(),
                Height = chest.GetInventory()!.GetHeight(), Data = before
            };
            // The handler runs against the loaded copy. If the copy does not re-encode to the same
            // bytes, the request is refused as busy before any handler runs.
            plan = new PlanScope { Chest = chest, Inventory = snapshot.Load(), Request = request };
            if (!NativeBundleStore.Bytes(plan.Inventory).SequenceEqual(before)) {
                plan = null;
                return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "busy"));
            }
            TransferReceipt receipt;
            byte[] after;
            try {
                ZPackage rpcPayload = new(request.Body);
                switch (request.Kind) {
                    case "Burrow_Take": ChestOwnerHandler.Take(chest, 0, rpcPayload); break;
                    case "Burrow_Put": ChestOwnerHandler.Put(chest, 0, rpcPayload); break;
                    case "Burrow_Move": ChestOwnerHandler.Move(chest, 0, rpcPayload); break;
                    case "Burrow_TakeAll": ChestOwnerHandler.TakeAll(chest, 0, rpcPayload); break;
                    case "Burrow_StackAll": ChestOwnerHandler.StackAll(chest, 0, rpcPayload); break;
                    default: throw new InvalidDataException("Unknown chest operation.");
                }
                // The handler must consume the whole body and produce exactly one reply; otherwise
                // the throw reaches the outer catch and yields Recovery.
                if (rpcPayload.GetPos() != rpcPayload.Size() || plan.Reply is null)
                    throw new InvalidDataException("Incomplete chest plan.");
                receipt = plan.Reply;
                after = NativeBundleStore.Bytes(plan.Inventory);
            }
            finally { plan = null; }
            // A denied plan creates no journal entry and leaves the live chest untouched.
            if (receipt.Disposition == TransferDisposition.Denied)
                return OperationExecution<TransferReceipt>.Success(receipt);
            // The planned image differs from the snapshot only in its data bytes.
            NativeImage planned = snapshot.Copy();
            planned.Data = after;
            byte[] beforePackage = NativeBundleStore.Encode(new[] { snapshot });
            byte[] afterPackage = NativeBundleStore.Encode(new[] { planned });
            byte[] metadata = OwnerDecisionCodec.Metadata(request, receipt);
            string source = OwnerDecisionCodec.Source(request);
            OwnerDecisionCodec.Entry entry = new() { Metadata = metadata, Before = beforePackage, After = afterPackage };
            string fingerprint = OwnerDecisionCodec.Fingerprint(request);
            using System.IDisposable preflight = store!.Preflight(chest, source, fingerprint, entry);
            native!.Bind(source, beforePackage, afterPackage);
            // The timeout is 10; any state other than Prepared means the journal did not admit a
            // fresh decision, so nothing is changed and the request is busy.
            if (participant!.Prepare(source, source, fingerprint, beforePackage, afterPackage, metadata, 10) != InventoryDecision.Prepared)
                return OperationExecution<TransferReceipt>.Success(TransferReceipt.Denied(request, "busy"));
            // The hold and the lock refresh come before Commit, so the chest stays locked while
            // the decision is applied.
            native.Hold(source, false, 10);
            RefreshLocks();
            InventoryDecision state = participant.Commit(source);
            InventoryDecisionRecord committed = journal.Find(source)!;
            // The decision counts as made once the record is Decided or Committed, even if Commit
            // did not finish.
            if (committed.State is InventoryDecision.Decided or InventoryDecision.Committed)
                context.MarkDecisionMade();
            Release(committed, state);
            RefreshLocks();
            // Aborted becomes denied, Committed returns the planner's receipt, and any other state
            // returns Recovery so Tick can finish the decision later.
            TransferReceipt result = state switch {
                InventoryDecision.Aborted => TransferReceipt.Denied(request, "aborted"),
                InventoryDecision.Committed => receipt,
                _ => Recovery(request)
            };
            return OperationExecution<TransferReceipt>.Success(result);
        } catch (Exception e) {
            plan = null;
            Plugin.Log.LogWarning("Burrow shared transfer retained or refused: " + e.GetType().Name);
            RefreshLocks();
            return OperationExecution<TransferReceipt>.Success(Recovery(request));
        }
    }

    /// <summary>
    /// Both ids must parse as nonzero integers. The character ZDO is looked up from the live
    /// player, then from a ready and connected peer with the sender's uid, then from the player
    /// list. For actor 42 and sender 7, the ZDO must have owner 7, player id 42, and a prefab with
    /// a Player component.
    /// </summary>
    static bool TryActor(string? actorId, string? sender, out Player? player, out ZDO? character) {
        player = null; character = null;
        if (!ZNet.instance || !long.TryParse(actorId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long actor) || actor == 0
            || !long.TryParse(sender, NumberStyles.Integer, CultureInfo.InvariantCulture, out long peerId) || peerId == 0) return false;
        player = Player.GetPlayer(actor);
        if (player) {
            ZNetView view = player!.GetComponent<ZNetView>();
            if (view && view.IsValid()) character = view.GetZDO();
        }
        if (character is null) {
            ZNetPeer? peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == peerId && p.IsReady() && p.m_rpc?.IsConnected() == true);
            if (peer is not null) character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        }
        if (character is null) {
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                ZDO? z = ZDOMan.instance?.GetZDO(info.m_characterID);
                if (z is not null && z.GetOwner() == peerId && z.GetLong(ZDOVars.s_playerID, 0L) == actor) { character = z; break; }
            }
        }
        if (character is null || character.GetOwner() != peerId || character.GetLong(ZDOVars.s_playerID, 0L) != actor) return false;
        GameObject? prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(character.GetPrefab()) : null;
        return prefab && prefab!.GetComponent<Player>();
    }

    /// <summary>
    /// Requires Full shared mode, an inventory, a revision other than uint.MaxValue, an enabled
    /// prefab, the ship, cart and player chest toggles, a live actor that is not teleporting, a
    /// finite position within range, access rights and ward permission.
    /// </summary>
    static bool Eligible(Container chest, TransferRequest request, string? sender) {
        if (MultiUserChestYield.ModeFor(chest) != SharedMode.Full || chest.m_inventory is null || chest.m_lastRevision == uint.MaxValue
            || !ContainerRules.IsEnabled(ContainerScan.PrefabName(chest))) return false;
        if (ContainerScan.IsShip(chest) && !CoreSettings.Ships.Value) return false;
        if (ContainerScan.IsCart(chest) && !CoreSettings.Carts.Value) return false;
        if (ContainerScan.IsPrivateChest(chest) && !CoreSettings.PlayerChests.Value) return false;
        if (!TryActor(request.Actor, sender, out Player? player, out ZDO? character)) return false;
        // Cannot throw here, because TryActor has already parsed the same text.
        long actor = long.Parse(request.Actor, CultureInfo.InvariantCulture);
        if (player && (player!.IsDead() || player.IsTeleporting()) || character!.GetBool(ZDOVars.s_dead)) return false;
        float radius = SharedSettings.TransferRadius.Value;
        // A radius that is not finite or lies outside 0 to 50 refuses every transfer rather than
        // being clamped; a radius of 60 denies all requests.
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius is < 0f or > 50f) return false;
        Vector3 position = player ? player!.transform.position : character!.GetPosition();
        if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)
            || float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)
            || Vector3.Distance(position, chest.transform.position) > radius) return false;
        // A private chest without a piece is refused outright, whatever CheckAccess would say.
        if ((chest.m_privacy == Container.PrivacySetting.Private && chest.m_piece == null) || !chest.CheckAccess(actor)) return false;
        // Refused only when at least one enabled ward covers the chest and none of them permits
        // the actor; the creator of a ward's piece counts as permitted.
        if (CoreSettings.HonourWards.Value && chest.m_checkGuardStone) {
            bool covered = false;
            bool allowed = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas) {
                if (!area || !area.IsEnabled() || !area.IsInside(chest.transform.position, 0)) continue;
                covered = true;
                if ((area.m_piece && area.m_piece.GetCreator() == actor) || area.IsPermitted(actor)) allowed = true;
            }
            if (covered && !allowed) return false;
        }
        return true;
    }

    /// <summary>
    /// Throws InvalidDataException unless the entry belongs to this world and chest and both
    /// packages hold two leading ints equal to 1, a source of "chest:" plus an id matching the
    /// chest, a width and height from 1 to 256, and a byte array, with nothing left over. For
    /// "chest:abc", "abc" is matched.
    /// </summary>
    static void ValidateEntry(OwnerDecisionCodec.Entry entry, Container chest, long world) {
        OwnerDecisionCodec.MetadataValue value = OwnerDecisionCodec.ReadMetadata(entry.Metadata);
        if (value.Request.World != world || !NativeChestIdentity.Matches(chest.m_nview.GetZDO(), value.Request.Chest))
            throw new InvalidDataException("Migration chest identity.");
        foreach (byte[] package in new[] { entry.Before, entry.After }) {
            ZPackage reader = new(package);
            if (reader.ReadInt() != 1 || reader.ReadInt() != 1)
                throw new InvalidDataException("Migration inventory scope.");
            string source = reader.ReadString();
            if (!source.StartsWith("chest:", StringComparison.Ordinal)
                || !NativeChestIdentity.Matches(chest.m_nview.GetZDO(), source.Substring(6)))
                throw new InvalidDataException("Migration inventory scope.");
            int width = reader.ReadInt();
            int height = reader.ReadInt();
            byte[] data = reader.ReadByteArray()!;
            if (width < 1 || height < 1 || width > 256 || height > 256 || data is null || reader.GetPos() != reader.Size())
                throw new InvalidDataException("Migration inventory dimensions.");
        }
    }

    /// <summary>
    /// Returns the chest's stored entries, or an empty list when the key is absent. When the
    /// chest's address is still its raw ZDO uid text, each entry's world and sources are checked
    /// and the chest ids they use go to Ensure; otherwise Ensure gets null. Every entry is then
    /// validated.
    /// </summary>
    List<OwnerDecisionCodec.Entry> Entries(Container chest) {
        ZDO zdo = chest.m_nview.GetZDO();
        byte[] data = zdo.GetByteArray(MigrationKey) ?? Array.Empty<byte>();
        List<OwnerDecisionCodec.Entry> entries = data.Length == 0
            ? new List<OwnerDecisionCodec.Entry>() : OwnerDecisionCodec.ReadMigration(data);
        if (NativeChestIdentity.Address(zdo) == zdo.m_uid.ToString() && entries.Count > 0) {
            HashSet<string> addresses = new(StringComparer.Ordinal);
            foreach (OwnerDecisionCodec.Entry entry in entries) {
                OwnerDecisionCodec.MetadataValue value = OwnerDecisionCodec.ReadMetadata(entry.Metadata);
                if (value.Request.World != world) throw new InvalidDataException("Legacy migration world.");
                foreach (byte[] package in new[] { entry.Before, entry.After }) {
                    ZPackage reader = new(package);
                    if (reader.ReadInt() != 1 || reader.ReadInt() != 1 || reader.ReadString() != "chest:" + value.Request.Chest)
                        throw new InvalidDataException("Legacy migration source.");
                }
                addresses.Add(value.Request.Chest);
            }
            NativeChestIdentity.Ensure(zdo, addresses);
        } else NativeChestIdentity.Ensure(zdo, null);
        foreach (OwnerDecisionCodec.Entry entry in entries) ValidateEntry(entry, chest, world);
        return entries;
    }

    /// <summary>
    /// Returns the encoded list with the new entry added. An entry with the same source is accepted
    /// only when byte-identical, which leaves the list unchanged; any difference throws.
    /// </summary>
    byte[] Migration(Container chest, OwnerDecisionCodec.Entry added) {
        ValidateEntry(added, chest, world);
        List<OwnerDecisionCodec.Entry> entries = Entries(chest);
        string source = OwnerDecisionCodec.Source(OwnerDecisionCodec.ReadMetadata(added.Metadata).Request);
        OwnerDecisionCodec.Entry? same = entries.FirstOrDefault(e => OwnerDecisionCodec.Source(OwnerDecisionCodec.ReadMetadata(e.Metadata).Request) == source);
        if (same is null) entries.Add(added);
        else if (!same.Metadata.SequenceEqual(added.Metadata) || !same.Before.SequenceEqual(added.Before) || !same.After.SequenceEqual(added.After))
            throw new InvalidDataException("Migration decision conflict.");
        return OwnerDecisionCodec.Migration(entries);
    }

    /// <summary>
    /// A missing journal record is bound, prepared and moved to Decided. An existing record must
    /// match the entry exactly and not be Aborted, and a Prepared one becomes Decided. Success
    /// unblocks the chest and stores its snapshot; failure blocks it, records the revision and
    /// rethrows.
    /// </summary>
    void Import(Container chest, bool force = false) {
        ZDO zdo = chest.m_nview.GetZDO();
        uint revision = zdo.DataRevision;
        bool imaged = importedImages.TryGetValue(chest, out OwnerImportSnapshot<ZDOID> current);
        if (!force && imaged && current.Matches(zdo, world, zdo.GetOwner(), zdo.OwnerRevision, zdo.m_uid,
                zdo.GetByteArray(MigrationKey), zdo.GetByteArray("burrow.chest-identity.v1"))) {
            importedRevisions[chest] = revision;
            return;
        }
        // With no snapshot, an unchanged revision skips the retry, so a blocked chest is retried
        // only when its data revision changes or the import is forced.
        if (!force && !imaged && importedRevisions.TryGetValue(chest, out uint proven) && proven == revision) return;
        importedImages.Remove(chest);
        try {
            foreach (OwnerDecisionCodec.Entry entry in Entries(chest)) {
                OwnerDecisionCodec.MetadataValue value = OwnerDecisionCodec.ReadMetadata(entry.Metadata);
                string source = OwnerDecisionCodec.Source(value.Request);
                string fingerprint = OwnerDecisionCodec.Fingerprint(value.Request);
                InventoryDecisionRecord? record = journal!.Find(source);
                if (record is null) {
                    if (!journal.CanAdmit) throw new InvalidOperationException("Owner receipt capacity.");
                    native!.Bind(source, entry.Before, entry.After);
                    // Imported entries are prepared with a 10 second deadline and moved to
                    // Decided at once, so recovery commits them rather than letting them expire.
                    record = journal.Prepare(source, source, fingerprint, Time.realtimeSinceStartupAsDouble + 10,
                        entry.Before, entry.After, entry.Metadata);
                    journal.Transition(record, InventoryDecision.Decided);
                } else if (record.Source != source || record.Fingerprint != fingerprint
                    || !record.Metadata.SequenceEqual(entry.Metadata) || !record.Before.SequenceEqual(entry.Before)
                    || !record.After.SequenceEqual(entry.After) || record.State == InventoryDecision.Aborted)
                    throw new InvalidDataException("Local migration conflict.");
                if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
            }
            blocked.Remove(chest);
            importedRevisions[chest] = revision;
            importedImages[chest] = new OwnerImportSnapshot<ZDOID>(zdo, world, zdo.GetOwner(), zdo.OwnerRevision, zdo.m_uid,
                zdo.GetByteArray(MigrationKey), zdo.GetByteArray("burrow.chest-identity.v1"));
        } catch {
            blocked.Add(chest);
            importedRevisions[chest] = revision;
            throw;
        }
    }

    /// <summary>
    /// Aborted and Committed records free the native hold; any other state renews it.
    /// </summary>
    void Release(InventoryDecisionRecord record, InventoryDecision state) {
        if (state is InventoryDecision.Aborted or InventoryDecision.Committed) native!.Release(record.Source);
        else native!.Hold(record.Source, true, 10);
    }

    /// <summary>
    /// Clears held, then adds inventories for Prepared, Decided and unconfirmed Committed records,
    /// plus every blocked chest. With no journal open, held stays empty.
    /// </summary>
    void RefreshLocks() {
        held.Clear();
        if (journal is null || native is null) return;
        foreach (InventoryDecisionRecord record in journal.Snapshot().Where(r => r.State == InventoryDecision.Decided
            || r.State == InventoryDecision.Prepared
            || (r.State == InventoryDecision.Committed && !native.ReceiptConfirmed(r.Source)))) {
            foreach (Inventory? inventory in native.Inventories(record.Source)) if (inventory is not null) held.Add(inventory);
        }
        foreach (Container chest in blocked) if (chest && chest.GetInventory() is not null) held.Add(chest.GetInventory()!);
    }

    internal bool IsLocked(Inventory inventory) => inventory is not null && held.Contains(inventory);

    /// <summary>
    /// Closes when no world is set and does nothing while Open fails. At most every 0.5 seconds it
    /// drops caches for chests no longer owned, imports each owned chest, expires decisions,
    /// releases aborted ones and recommits Decided or unconfirmed Committed ones. A failed import
    /// is logged and left blocked; a recovery failure sets fault.
    /// </summary>
    internal void Tick() {
        UnityThread();
        if (disposed) return;
        long requestedWorld = NativeChestIdentity.World;
        if (requestedWorld == 0) { Close(); return; }
        if (!Open(requestedWorld)) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (now < nextRecoveryTick) return;
        nextRecoveryTick = now + 0.5;
        // Copied to an array first, because the loop removes keys from the dictionary it reads.
        foreach (Container chest in importedRevisions.Keys.Where(c => !Owns(c)).ToArray()) {
            importedRevisions.Remove(chest);
            importedImages.Remove(chest);
        }
        foreach (Container chest in ContainerScan.All().Where(Owns)) {
            try { Import(chest, false); }
            catch (Exception e) { Plugin.Log.LogWarning("Burrow shared migration held: " + e.GetType().Name); }
        }
        try {
            participant!.Expire();
            foreach (InventoryDecisionRecord record in journal!.Snapshot()) {
                if (record.State == InventoryDecision.Aborted) native!.Release(record.Source);
                else if (record.State == InventoryDecision.Decided
                    || (record.State == InventoryDecision.Committed && !native!.ReceiptConfirmed(record.Source))) {
                    native!.Hold(record.Source, true, 10);
                    Release(record, participant.Commit(record.Id));
                }
            }
            RefreshLocks();
        } catch (Exception e) {
            fault = true;
            Plugin.Log.LogError("Burrow shared recovery retained: " + e.GetType().Name);
            RefreshLocks();
        }
    }

    /// <summary>
    /// Does not reset fault; Open clears it after closing.
    /// </summary>
    void Close() {
        journal?.Dispose();
        journal = null;
        native = null;
        store = null;
        participant = null;
        held.Clear();
        blocked.Clear();
        importedRevisions.Clear();
        importedImages.Clear();
        nextRecoveryTick = 0;
    }

    /// <summary>
    /// After Dispose, Open returns false and Tick returns at once.
    /// </summary>
    public void Dispose() {
        disposed = true;
        Close();
    }

    /// <summary>
    /// Forwards image, checkpoint and receipt calls to the bundle store, and mirrors each flushed
    /// decision into the chest's ZDO.
    /// </summary>
    sealed class OwnerStore : IInventoryImageStore, IInventoryCheckpointStore, IInventoryDecisionObserver {
        readonly SharedTransferOwner owner; readonly NativeBundleStore store;
        readonly OwnerMigrationPreflights<ZDOID> preflights = new();
        internal OwnerStore(SharedTransferOwner owner, NativeBundleStore store) { this.owner = owner; this.store = store; }
        /// <summary>
        /// Captures the ZDO state and computes the expected migration bytes before Prepare, so the
        /// flush can skip that work when nothing has changed.
        /// </summary>
        internal IDisposable Preflight(Container chest, string source, string fingerprint,
            OwnerDecisionCodec.Entry entry) {
            ZDO z = chest.m_nview.GetZDO();
            OwnerImportSnapshot<ZDOID> image = new(z, owner.world, z.GetOwner(), z.OwnerRevision, z.m_uid,
                z.GetByteArray(MigrationKey), z.GetByteArray("burrow.chest-identity.v1"));
            byte[] expected = owner.Migration(chest, entry);
            return preflights.Enter(source, fingerprint, chest, image, entry.Metadata, entry.Before, entry.After, expected);
        }
        public bool IsBound(string source) => store.IsBound(source);
        public byte[] Capture(string source) => store.Capture(source);
        public void Apply(string source, byte[] bytes) => store.Apply(source, bytes);
        public void Save(string source) => store.Save(source);
        public bool ReceiptConfirmed(string source) => store.ReceiptConfirmed(source);
        /// <summary>
        /// Throws IOException if the chest is no longer owned. Preflight bytes are used only when
        /// TryUse matches the current ZDO and entry; otherwise the migration is recomputed. The
        /// bytes are written, read back and compared, and then the source is held.
        /// </summary>
        public void DecisionFlushed(InventoryDecisionRecord record) {
            Container? chest = Chest(OwnerDecisionCodec.ReadMetadata(record.Metadata).Request.Chest);
            if (!Owns(chest)) throw new IOException("Shared chest owner changed.");
            OwnerDecisionCodec.Entry entry = new() { Metadata = record.Metadata, Before = record.Before, After = record.After };
            ZDO z = chest!.m_nview.GetZDO();
            if (!preflights.TryUse(record.Source, record.Fingerprint, chest, z, owner.world, z.GetOwner(),
                z.OwnerRevision, z.m_uid, z.GetByteArray(MigrationKey),
                z.GetByteArray("burrow.chest-identity.v1"), entry.Metadata, entry.Before, entry.After, out byte[] migration))
                migration = owner.Migration(chest, entry);
            chest.m_nview.GetZDO().Set(MigrationKey, migration);
            // The read-back compare turns a lost or altered ZDO write into an IOException instead
            // of a silent flush.
            if (!chest.m_nview.GetZDO().GetByteArray(MigrationKey).AsSpan().SequenceEqual(migration))
                throw new IOException("Shared chest migration save failed.");
            store.Hold(record.Source, true, 10);
        }
    }
}
