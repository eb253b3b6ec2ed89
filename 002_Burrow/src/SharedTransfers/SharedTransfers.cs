/*
 * Handles shared-chest transfers on two sides. On the authority side, a request is checked against
 * its caller and recorded as an intent in per-world journals. It is then forwarded to the peer
 * that owns the chest, and the owner's reply is stored as an immutable receipt that settles the
 * intent. On the requester side, four journals (intent, outcome, debit, settlement) record each
 * stage of a transfer as a separate durable fact. Reconcile commits the debit and then the
 * settlement, and only a committed settlement marks the outcome and intent Committed. Authority
 * journals are opened lazily for one world and dropped by Tick when that world or the authority
 * role changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Burrow.Resources;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Burrow.SharedTransfers;

/// <summary>
/// Identity of a transfer is its Root; Handle requires it to parse as a GUID in "N" form (32 hex
/// digits, no hyphens). The whole encoded request, Body and Expected included, is hashed into the
/// intent fingerprint.
/// </summary>
sealed class TransferRequest
{
    internal string Root, Actor, Session, Chest, Kind;
    internal long World;
    internal byte[] Body, Expected;
}
/// <summary>
/// SenderPeer is the requesting peer id as a string: the local ZNet UID when the call is local,
/// else the context's sender id.
/// </summary>
sealed class OwnerCommand { internal TransferRequest Request; internal string SenderPeer; }
/// <summary>
/// Reply to a transfer; Payload and Reason travel with it, but only the five identity fields take
/// part in Matches.
/// </summary>
sealed class TransferReceipt
{
    internal string Root, Actor, Chest, Kind, Reason;
    internal long World;
    internal TransferDisposition Disposition;
    internal byte[] Payload;
    /// <summary>
    /// Copies every identity field from the request, so a denial always passes Matches for that
    /// same request.
    /// </summary>
    internal static TransferReceipt Denied(TransferRequest request, string reason) => new() {
        Root = request.Root, Actor = request.Actor, World = request.World,
        Chest = request.Chest, Kind = request.Kind, Disposition = TransferDisposition.Denied,
        Reason = reason, Payload = Array.Empty<byte>() };
    /// <summary>
    /// Session, Body, Disposition, Reason and Payload are not compared, so receipts for the same
    /// root, actor, world, chest and kind match each other even if their contents differ.
    /// </summary>
    internal bool Matches(TransferRequest request) => Root == request.Root && Actor == request.Actor &&
        World == request.World && Chest == request.Chest && Kind == request.Kind;
}

internal sealed class SharedTransferService : IDisposable
{
    /// <summary>
    /// Both registrations are released in Dispose before the client, owner and journals are torn
    /// down.
    /// </summary>
    readonly IDisposable operation, command;
    /// <summary>
    /// Null until Open succeeds for `world`; fault records a failed open and is cleared only by
    /// Close.
    /// </summary>
    InventoryDecisionJournal? intents, receipts;
    long world;
    bool disposed, fault;
    /// <summary>
    /// At most one in-flight owner send per hashed root key; admission refuses new intents once 32
    /// are pending.
    /// </summary>
    readonly Dictionary<string, System.Threading.Tasks.Task<OperationResult<TransferReceipt>>> pending = new(StringComparer.Ordinal);
    internal readonly SharedTransferOwner Owner = new();
    internal readonly SharedTransferClient Client = new();
    /// <summary>
    /// Owner commands received from other peers go straight to Owner.Handle; transfer requests from
    /// clients enter through Handle.
    /// </summary>
    internal SharedTransferService(ProductRegistration registration)
    {
        command = CruciblePlugin.Services.PeerCommands.Register<OwnerCommand, TransferReceipt>(
            registration, new OperationDescriptor("cyribex.burrow.transfer.owner", TransferWire.Version),
            new OwnerTransferCodec(), (context, request) => Owner.Handle(context, request));
        operation = CruciblePlugin.Services.Operations.Register<TransferRequest, TransferReceipt>(
            registration, new OperationDescriptor("cyribex.burrow.transfer", TransferWire.Version),
            new TransferCodec(), Handle);
    }
    /// <summary>
    /// Wraps NativeChestIdentity.Find with fixed flags; Handle calls Find itself so it can pass a
    /// flag that depends on the intent's state.
    /// </summary>
    internal static ZDO? FindChest(string id) => NativeChestIdentity.Find(id, false, true);
    /// <summary>
    /// If the first journal opens but the second throws, intents stays set and fault is true, so
    /// every later call for the same world returns false until Close. If the first journal throws,
    /// intents stays null, and the next call closes and retries.
    /// </summary>
    bool Open(long requestedWorld)
    {
        if (intents != null && world == requestedWorld) return !fault;
        Close();
        world = requestedWorld;
        try
        {
            // The folder name is a hash of the invariant-culture world id, so each world keeps
            // separate intent and receipt files.
            string directory = Path.Combine(Paths.BepInExRootPath, "Burrow.shared-authority",
                TransferWire.Hash(world.ToString(CultureInfo.InvariantCulture)));
            intents = new(Path.Combine(directory, "intents.bin"), 4096);
            receipts = new(Path.Combine(directory, "receipts.bin"), 4096);
            return true;
        }
        catch { fault = true; return false; }
    }
    /// <summary>
    /// Flow: validate identity, open journals, detect conflicts, replay a denial, admit a new
    /// intent, and look up the chest. It then marks the intent Decided, sends to the owner once,
    /// and polls for the reply.
    /// </summary>
    OperationExecution<TransferReceipt> Handle(AuthorityContext context, TransferRequest request)
    {
        // Rejects a request whose actor or world differs from the authenticated context, or whose
        // root is not an "N"-form GUID.
        if (disposed || context.ActorId != request.Actor || context.Session.WorldId != request.World ||
            !Guid.TryParseExact(request.Root, "N", out _))
            return OperationExecution<TransferReceipt>.Rejected("TransferIdentity");
        if (!Open(request.World)) return OperationExecution<TransferReceipt>.RecoveryRequired();
        // Key depends only on the root, while the fingerprint covers the whole request. Reusing a
        // root with different content therefore hits IdentityConflict instead of replaying the old
        // result.
        string key = TransferWire.Hash(request.Root), fingerprint = TransferWire.Hash(TransferWire.Encode(request));
        InventoryDecisionRecord? existing = intents!.Find(key);
        if (existing != null && existing.Fingerprint != fingerprint) return OperationExecution<TransferReceipt>.Rejected("IdentityConflict");
        InventoryDecisionRecord? outcome = receipts!.Find(key);
        if (outcome != null)
        {
            // A stored receipt for this root that no longer matches the request means the journals
            // disagree, so no answer is guessed.
            TransferReceipt finished = TransferWire.Receipt(outcome.Before);
            if (!finished.Matches(request)) return OperationExecution<TransferReceipt>.RecoveryRequired();
            // Only denials are replayed here. A stored non-denied receipt falls through, the owner
            // is asked again, and SaveReceipt then accepts only a byte-identical receipt.
            if (finished.Disposition == TransferDisposition.Denied)
                return OperationExecution<TransferReceipt>.Success(finished);
        }
        if (existing == null)
        {
            // Requires room in both journals, because SaveReceipt will later need a receipt slot
            // for this intent.
            if (!intents.CanAdmit || !receipts!.CanAdmit || pending.Count >= 32)
                return OperationExecution<TransferReceipt>.Rejected("TransferCapacity");
            try
            {
                byte[] image = TransferWire.Encode(request);
                // The encoded request is stored as both images; the intent carries no inventory
                // state on the authority side.
                existing = intents.Prepare(key, key, fingerprint, 0, image, image, null);
            }
            catch { return OperationExecution<TransferReceipt>.RecoveryRequired(); }
        }
        ZDO? zdo = NativeChestIdentity.Find(request.Chest, existing.State != InventoryDecision.Prepared, true);
        if (zdo == null || zdo.GetOwner() == 0)
        {
            // After the intent has left Prepared, the owner may already have acted, so a missing or
            // unowned chest cannot be turned into a denial.
            if (existing.State != InventoryDecision.Prepared) return OperationExecution<TransferReceipt>.RecoveryRequired();
            // While still in Prepared, nothing has been sent, so a missing chest is settled durably
            // as a denial.
            return SaveReceipt(key, request, TransferReceipt.Denied(request, "denied"));
        }
        try
        {
            // The Decided state is made durable before the command is sent, so after a restart the
            // intent is known to possibly have reached the owner. An intent already Decided or
            // Committed is left as is.
            if (existing.State == InventoryDecision.Prepared) intents.Transition(existing, InventoryDecision.Decided);
            context.MarkDecisionMade();
        }
        catch { return OperationExecution<TransferReceipt>.RecoveryRequired(); }
        // Reusing the pending task keeps repeated Handle calls for one root from sending a second
        // command while one is in flight.
        if (!pending.TryGetValue(key, out System.Threading.Tasks.Task<OperationResult<TransferReceipt>>? task))
        {
            string sender = context.IsLocal ? ZNet.GetUID().ToString(CultureInfo.InvariantCulture) : context.SenderId;
            string owner = zdo.GetOwner().ToString(CultureInfo.InvariantCulture);
            // Command identity binds root, session, sender, owner and the
            // execution attempt; a restarted attempt is a new execution identity.
            string commandId = TransferWire.Hash(request.Root + "|" + context.Session.SessionId +
                "|" + sender + "|" + owner + "|" + context.Identity.RequestId);
            task = CruciblePlugin.PeerCommandClient.SendAsync<OwnerCommand, TransferReceipt>(owner,
                "cyribex.burrow.transfer.owner", commandId,
                new OwnerCommand { Request = request, SenderPeer = sender }, System.Threading.CancellationToken.None);
            // The entry is removed by Poll once the task completes, or wholesale by Close.
            pending[key] = task;
        }
        return Poll(key, request, task);
    }
    /// <summary>
    /// Returns Pending with a continuation that polls the same task again until it completes. Once
    /// completed, the entry is dropped, so after a failure the next Handle call sends a fresh
    /// command.
    /// </summary>
    OperationExecution<TransferReceipt> Poll(string key, TransferRequest request,
                                             System.Threading.Tasks.Task<OperationResult<TransferReceipt>> task)
    {
        // Journals closed or switched to another world while waiting means the reply can no longer
        // be recorded where the intent lives.
        if (disposed || intents == null || world != request.World) return OperationExecution<TransferReceipt>.RecoveryRequired();
        if (!task.IsCompleted) return OperationExecution<TransferReceipt>.Pending(() => Poll(key, request, task));
        pending.Remove(key);
        if (task.IsFaulted || task.IsCanceled) return OperationExecution<TransferReceipt>.RecoveryRequired();
        OperationResult<TransferReceipt> result = task.Result;
        // A Recovery disposition from the owner is never stored as a receipt; only a matching,
        // completed, settled reply is saved.
        if (result.State != OperationState.Completed || result.Reply == null || !result.Reply.Matches(request) ||
            result.Reply.Disposition == TransferDisposition.Recovery)
            return OperationExecution<TransferReceipt>.RecoveryRequired();
        return SaveReceipt(key, request, result.Reply);
    }
    /// <summary>
    /// Idempotent: the first call writes the receipt and settles the intent, and a repeat call
    /// succeeds only if it carries the same bytes. Any journal failure becomes RecoveryRequired
    /// rather than a partial answer.
    /// </summary>
    OperationExecution<TransferReceipt> SaveReceipt(string key, TransferRequest request, TransferReceipt receipt)
    {
        try
        {
            InventoryDecisionRecord? outcome = receipts!.Find(key);
            byte[] encoded = TransferWire.Encode(receipt);
            if (outcome == null)
            {
                // Receipts go straight from Prepared to Committed; they are immutable facts, with the
                // encoded receipt kept as the Before image.
                outcome = receipts.Prepare(key, key, TransferWire.Hash(encoded), 0, encoded, encoded, null);
                receipts.Transition(outcome, InventoryDecision.Decided);
                receipts.Transition(outcome, InventoryDecision.Committed);
            }
            else if (!outcome.Before.AsSpan().SequenceEqual(encoded)) return OperationExecution<TransferReceipt>.RecoveryRequired();
            // Every caller reaches this only after the intent was found or prepared for this key.
            InventoryDecisionRecord intent = intents!.Find(key)!;
            // An intent still in Prepared was never sent to the owner, so it is aborted. A
            // committed one is settled by its receipt.
            if (intent.State == InventoryDecision.Prepared) intents.Transition(intent, InventoryDecision.Aborted);
            else if (intent.State == InventoryDecision.Decided) intents.Transition(intent, InventoryDecision.Committed);
            return OperationExecution<TransferReceipt>.Success(receipt);
        }
        catch { return OperationExecution<TransferReceipt>.RecoveryRequired(); }
    }
    /// <summary>
    /// An inventory counts as locked if either the requesting side or the owning side holds it.
    /// </summary>
    internal bool IsLocked(Inventory inventory) => Client.IsLocked(inventory) || Owner.IsLocked(inventory);
    internal void Tick()
    {
        if (disposed) return;
        Owner.Tick();
        Client.Tick();
        // Dropping the journals when this peer stops being authority or the world changes lets the
        // next Handle reopen them for the right world.
        if (intents != null && (!CruciblePlugin.Session.IsAuthority || CruciblePlugin.Session.WorldId != world)) Close();
    }
    void Close()
    {
        intents?.Dispose(); receipts?.Dispose();
        // Clearing pending forgets in-flight sends; their Poll continuations then see intents null
        // and return RecoveryRequired.
        intents = null; receipts = null; pending.Clear(); fault = false; world = 0;
    }
    public void Dispose()
    {
        // Guarded so a second Dispose does nothing; after it, Handle rejects and Poll asks for
        // recovery.
        if (disposed) return; disposed = true; operation.Dispose(); command.Dispose();
        Client.Dispose(); Owner.Dispose(); Close();
    }
}

/// <summary>Durable requester intent: reservations and escrow remain bytes until authority returns a receipt.</summary>
internal sealed class TransferClientIntent
{
    readonly byte[] request;
    internal readonly InventoryDecisionRecord Record;
    internal int TargetX { get; }
    internal int TargetY { get; }
    /// <summary>
    /// Decodes the stored bytes on every access, so each caller gets its own request object.
    /// </summary>
    internal TransferRequest Request => TransferWire.Decode(request);
    internal string Root => Record.Id;
    /// <summary>
    /// Metadata layout: int32 version 1, int32 X, int32 Y, then the encoded request.
    /// BinaryWriter.Write(byte[]) adds no length prefix, so the reader takes all remaining bytes.
    /// </summary>
    internal TransferClientIntent(InventoryDecisionRecord record)
    {
        Record = record;
        using MemoryStream stream = new(record.Metadata, false);
        using BinaryReader reader = new(stream, Encoding.UTF8);
        if (reader.ReadInt32() != 1) throw new InvalidDataException("Requester intent version.");
        TargetX = reader.ReadInt32(); TargetY = reader.ReadInt32();
        request = reader.ReadBytes(checked((int)(stream.Length - stream.Position)));
        // Binds the metadata to its record: the request's root must equal the record id, and the
        // hash of its bytes must equal the fingerprint Admit stored.
        if (Request.Root != record.Id || TransferWire.Hash(request) != record.Fingerprint)
            throw new InvalidDataException("Requester intent identity.");
    }
}

/// <summary>Restartable requester ledger: outcome and decision are distinct durable facts.</summary>
internal sealed class TransferClientLedger : IDisposable
{
    /// <summary>
    /// One journal per stage, each keyed by the transfer root.
    /// </summary>
    readonly InventoryDecisionJournal intents, outcomes, debits, settlements;
    IReadOnlyList<TransferClientIntent> all = Array.Empty<TransferClientIntent>();
    internal TransferClientLedger(string directory)
    {
        try
        {
            intents = new(Path.Combine(directory, "intent.bin"), 4096);
            outcomes = new(Path.Combine(directory, "outcome.bin"), 4096);
            debits = new(Path.Combine(directory, "debit.bin"), 4096);
            settlements = new(Path.Combine(directory, "settlement.bin"), 4096);
            // Debit and settlement images are fixed once prepared, so any left in Prepared by a
            // restart are promoted to Decided and applied.
            foreach (InventoryDecisionJournal critical in new[] { debits, settlements })
                foreach (InventoryDecisionRecord record in critical.Snapshot())
                    if (record.State == InventoryDecision.Prepared) critical.Transition(record, InventoryDecision.Decided);
            // Loads every recorded intent; a malformed metadata blob throws and fails the whole
            // ledger.
            all = Array.AsReadOnly(intents.Snapshot().Select(record => new TransferClientIntent(record)).ToArray());
            foreach (TransferClientIntent intent in All)
            {
                // A requester intent is never aborted by this code, and a committed one always has
                // a settlement, so either state on load means the files are inconsistent.
                if (intent.Record.State == InventoryDecision.Aborted) throw new InvalidDataException("Requester intent was aborted.");
                if (intent.Record.State == InventoryDecision.Committed && Settlement(intent) == null)
                    throw new InvalidDataException("Requester settlement missing.");
            }
        }
        catch { Dispose(); throw; }
    }
    internal IReadOnlyList<TransferClientIntent> All => all;
    internal IReadOnlyList<TransferClientIntent> Incomplete
    {
        get
        {
            List<TransferClientIntent>? open = null;
            for (int i = 0; i < all.Count; i++)
            {
                TransferClientIntent intent = all[i];
                // Anything not yet Committed still holds reserved or escrowed inventory.
                if (intent.Record.State != InventoryDecision.Committed) (open ??= new()).Add(intent);
            }
            // Returns a shared empty array when nothing is open, avoiding an allocation on the
            // common path.
            return open?.AsReadOnly() ?? (IReadOnlyList<TransferClientIntent>)Array.Empty<TransferClientIntent>();
        }
    }
    /// <summary>
    /// Requiring no incomplete intents allows at most one open transfer per ledger at a time.
    /// </summary>
    internal bool CanAdmit => intents.CanAdmit && outcomes.CanAdmit && debits.CanAdmit && settlements.CanAdmit && Incomplete.Count == 0;
    internal TransferClientIntent Admit(TransferRequest request, byte[] before, byte[] escrow, int targetX, int targetY)
    {
        if (!CanAdmit) throw new InvalidOperationException("Requester already holds inventory or ledger is full.");
        byte[] encoded = TransferWire.Encode(request);
        // Decoding the fresh encoding checks that it round-trips before anything is journaled.
        TransferWire.Decode(encoded);
        byte[] metadata;
        using (MemoryStream stream = new()) { using (BinaryWriter writer = new(stream, Encoding.UTF8, true)) { writer.Write(1); writer.Write(targetX); writer.Write(targetY); writer.Write(encoded); } metadata = stream.ToArray(); }
        // Caps the metadata at 16384 bytes, header and encoded request together.
        if (metadata.Length > 16384) throw new InvalidDataException("Requester intent exceeds bound.");
        TransferClientIntent record = new(intents.Prepare(request.Root, request.Root, TransferWire.Hash(encoded), 0, before, escrow, metadata));
        TransferClientIntent[] values = new TransferClientIntent[all.Count + 1];
        // Only the copy is inside the loop; the new intent is appended once afterwards, and `all`
        // is replaced with a new read-only array.
        for (int i = 0; i < all.Count; i++) values[i] = all[i]; values[all.Count] = record;
        all = Array.AsReadOnly(values); return record;
    }
    internal bool HasOutcome(TransferClientIntent intent) => outcomes.Find(intent.Root) != null;
    internal TransferReceipt Outcome(TransferClientIntent intent)
    {
        // Throws rather than inventing an outcome, and also throws when a stored outcome no longer
        // matches the intent or carries Recovery.
        InventoryDecisionRecord outcome = outcomes.Find(intent.Root) ?? throw new InvalidOperationException("No authoritative outcome.");
        TransferReceipt receipt = TransferWire.Receipt(outcome.Metadata);
        if (!receipt.Matches(intent.Request) || receipt.Disposition == TransferDisposition.Recovery) throw new InvalidDataException("Unsettleable outcome.");
        return receipt;
    }
    /// <summary>
    /// Returns true when the receipt is newly recorded or identical to the stored one. It returns
    /// false for null, mismatched or Recovery receipts, for different bytes, and when the intent is
    /// already committed with no outcome.
    /// </summary>
    internal bool RecordOutcome(TransferClientIntent intent, TransferReceipt? receipt)
    {
        if (receipt == null || !receipt.Matches(intent.Request) || receipt.Disposition == TransferDisposition.Recovery) return false;
        // Decoding the encoding back validates it before it is stored.
        byte[] encoded = TransferWire.Encode(receipt); TransferWire.Receipt(encoded);
        InventoryDecisionRecord? existing = outcomes.Find(intent.Root);
        if (existing != null) return existing.Metadata.AsSpan().SequenceEqual(encoded);
        // A different already-settled result would split requester/authority truth.
        if (intent.Record.State == InventoryDecision.Committed) return false;
        InventoryDecisionRecord outcome = outcomes.Prepare(intent.Root, intent.Root, TransferWire.Hash(encoded), 0,
            Array.Empty<byte>(), Array.Empty<byte>(), encoded);
        // The outcome stays Decided; it becomes Committed only when CommitSettlement succeeds.
        outcomes.Transition(outcome, InventoryDecision.Decided);
        return true;
    }
    internal InventoryDecisionRecord? Settlement(TransferClientIntent intent) => settlements.Find(intent.Root);
    /// <summary>
    /// Write-once: needs a valid outcome first, and its fingerprint is the hash of that outcome's
    /// encoded receipt.
    /// </summary>
    internal void PrepareSettlement(TransferClientIntent intent, byte[] before, byte[] after)
    {
        TransferReceipt receipt = Outcome(intent);
        if (Settlement(intent) != null) throw new InvalidOperationException("Settlement image is already immutable.");
        InventoryDecisionRecord record = settlements.Prepare(intent.Root, "shared.settle." + intent.Root,
            TransferWire.Hash(TransferWire.Encode(receipt)), 0, before, after, null);
        settlements.Transition(record, InventoryDecision.Decided);
    }
    internal InventoryDecision CommitDebit(TransferClientIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        InventoryDecisionRecord? record = debits.Find(intent.Root);
        if (record == null)
        {
            // The debit reuses the intent's fingerprint and its before/escrow images, so it
            // applies exactly what Admit reserved.
            record = debits.Prepare(intent.Root, "shared.debit." + intent.Root,
                intent.Record.Fingerprint, 0, intent.Record.Before, intent.Record.After, null);
            debits.Transition(record, InventoryDecision.Decided);
        }
        return Commit(debits, record, storeFactory);
    }
    internal InventoryDecision CommitSettlement(TransferClientIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // Called for its checks: it throws if the outcome is missing, mismatched or Recovery.
        Outcome(intent);
        InventoryDecisionRecord? record = Settlement(intent);
        if (record == null) return InventoryDecision.RecoveryRequired;
        InventoryDecision decision = Commit(settlements, record, storeFactory);
        if (decision == InventoryDecision.Committed)
        {
            InventoryDecisionRecord outcome = outcomes.Find(intent.Root) ?? throw new InvalidDataException("Requester outcome missing.");
            // Each journal record steps Prepared, then Decided, then Committed, so any record
            // still in Prepared is promoted first.
            if (outcome.State == InventoryDecision.Prepared) outcomes.Transition(outcome, InventoryDecision.Decided);
            outcomes.Transition(outcome, InventoryDecision.Committed);
            if (intent.Record.State == InventoryDecision.Prepared) intents.Transition(intent.Record, InventoryDecision.Decided);
            // Once the intent is Committed it drops out of Incomplete, so CanAdmit can become true
            // again.
            intents.Transition(intent.Record, InventoryDecision.Committed);
        }
        return decision;
    }
    /// <summary>Apply one requester obligation from durable settlement/debit truth.</summary>
    internal InventoryDecision Reconcile(TransferClientIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // If the store already confirms the settlement's source, the debit is skipped and the
        // settlement is committed directly.
        InventoryDecisionRecord? settlement = Settlement(intent);
        if (settlement != null)
        {
            IInventoryCheckpointStore? store = storeFactory(settlements) as IInventoryCheckpointStore;
            if (store != null && store.ReceiptConfirmed(settlement.Source))
                return CommitSettlement(intent, storeFactory);
        }
        // Otherwise the debit is committed first. Without a settlement yet, a committed debit
        // returns Prepared to mean it is waiting for an outcome.
        InventoryDecision debit = CommitDebit(intent, storeFactory);
        if (debit == InventoryDecision.Committed)
            return settlement != null ? CommitSettlement(intent, storeFactory) : InventoryDecision.Prepared;
        return debit;
    }
    /// <summary>
    /// True only when the settlement is Committed and the store confirms its source.
    /// </summary>
    internal bool FinalReceiptConfirmed(TransferClientIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        InventoryDecisionRecord? settlement = Settlement(intent);
        return settlement != null && settlement.State == InventoryDecision.Committed &&
            storeFactory(settlements) is IInventoryCheckpointStore store && store.ReceiptConfirmed(settlement.Source);
    }
    static InventoryDecision Commit(InventoryDecisionJournal journal, InventoryDecisionRecord record,
        Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
        IInventoryImageStore store = storeFactory(journal);
        // The participant commits by record id using the store built for this journal.
        InventoryDecision decision = new DurableInventoryParticipant(journal, store, () => 0).Commit(record.Id);
        // A durable escrow checkpoint is not evidence that live container
        // composition has changed. Exact native state is part of the decision.
        if (decision == InventoryDecision.Committed && store is IInventoryCheckpointStore c && !c.ReceiptConfirmed(record.Source))
            return InventoryDecision.RecoveryRequired;
        return decision;
    }
    /// <summary>
    /// Example: offered [5,3] with accepted {0:2} gives [3,3]; an index missing from accepted is
    /// refunded in full. It throws on any non-positive offer, an out-of-range index, or an accepted
    /// count below zero or above its offer.
    /// </summary>
    internal static int[] RefundCounts(int[] offered, IReadOnlyDictionary<int, int> accepted)
    {
        int[] refund = (int[])offered.Clone();
        if (offered.Any(n => n <= 0)) throw new InvalidDataException("Invalid escrow count.");
        foreach (KeyValuePair<int, int> value in accepted)
        {
            if (value.Key < 0 || value.Key >= offered.Length || value.Value < 0 || value.Value > offered[value.Key])
                throw new InvalidDataException("Invalid accepted count.");
            refund[value.Key] -= value.Value;
        }
        return refund;
    }
    public void Dispose()
    {
        // Null-conditional because a failing constructor calls this before every journal has been
        // assigned.
        settlements?.Dispose(); debits?.Dispose(); outcomes?.Dispose(); intents?.Dispose();
    }
}
