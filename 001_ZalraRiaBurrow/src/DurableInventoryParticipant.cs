/*
 * Runs a two-phase change of one inventory image in a store and keeps each record's state in a
 * decision journal. Prepare reserves a source whose live bytes equal the before image. Commit
 * applies the after image, saves it and marks the record Committed. Rollback undoes only a
 * Prepared record. Prepare, Status and Commit call Expire first, so lapsed holds are aborted
 * before they act. Optional store interfaces add rebasing, checkpoint receipts, flush notices and
 * recovery codes.
 */
using System;
using System.Linq;
namespace ZalraRia.Burrow
{
public sealed class DurableInventoryParticipant
{
    private readonly InventoryDecisionJournal journal;
    private readonly IInventoryImageStore store;
    private readonly Func<double> clock;
    public const double HoldSeconds = 10;
    public const double MaxHoldSeconds = 60;
    public DurableInventoryParticipant(InventoryDecisionJournal journal, IInventoryImageStore store,
        Func<double> monotonicClock)
    {
        this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        clock = monotonicClock ?? throw new ArgumentNullException(nameof(monotonicClock));
        // Every Prepared record is aborted here. So is each Decided record that passes
        // ChestItemTake.IsSalvage and whose after image is not in the store. Other Decided records
        // wait for Commit or RetryRecovery.
        foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Prepared))
            journal.Transition(record, InventoryDecision.Aborted);
        foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Decided &&
                 ChestItemTake.IsSalvage(r) && !Applied(r.Id)))
            journal.Transition(record, InventoryDecision.Aborted);
    }
    public bool Applied(string id)
    {
        var record = journal.Find(id);
        if (record == null || !store.IsBound(record.Source)) return false;
        try { return store.Capture(record.Source).AsSpan().SequenceEqual(record.After); }
        catch { return false; }
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a Committed record holds the source only while a
    /// checkpoint store still lacks a receipt for it. Aborted records never hold a source.
    /// </summary>
    public bool IsHeld(string source)
    {
        return journal.Snapshot().Any(r => r.Source == source && (
            r.State == InventoryDecision.Prepared || r.State == InventoryDecision.Decided ||
            r.State == InventoryDecision.Committed && store is IInventoryCheckpointStore checkpoint &&
            !checkpoint.ReceiptConfirmed(source)));
    }
    public InventoryDecision Prepare(string id, string source, string fingerprint,
        byte[] before, byte[] after, byte[] metadata = null, double holdSeconds = HoldSeconds)
    {
        Expire();
        var existing = journal.Find(id);
        // A repeated id is treated as a replay. If the source, fingerprint, images and metadata
        // all match (null metadata counts as empty), it reports the record's current result;
        // otherwise it returns Rejected.
        if (existing != null)
        {
            return existing.Source == source && existing.Fingerprint == fingerprint &&
                existing.Before.AsSpan().SequenceEqual(before) && existing.After.AsSpan().SequenceEqual(after) &&
                existing.Metadata.AsSpan().SequenceEqual(metadata ?? Array.Empty<byte>()) ? Result(existing) :
                InventoryDecision.Rejected;
        }
        if (!journal.CanAdmit || IsHeld(source) || !store.IsBound(source) ||
            !store.Capture(source).AsSpan().SequenceEqual(before)) return InventoryDecision.Rejected;
        // A hold must lie in (0, 60] seconds. NaN is rejected explicitly, because both comparisons
        // with NaN are false and it would otherwise pass.
        if (double.IsNaN(holdSeconds) || holdSeconds <= 0 || holdSeconds > MaxHoldSeconds)
            return InventoryDecision.Rejected;
        try
        {
            // With clock() at 100 and the default 10 s hold, the deadline is 110, and Expire at
            // 110 or later aborts the record.
            journal.Prepare(id, source, fingerprint, clock() + holdSeconds, before, after, metadata);
            return InventoryDecision.Prepared;
        }
        catch { return InventoryDecision.Rejected; }
    }
    public InventoryDecision Status(string id)
    {
        Expire();
        var record = journal.Find(id);
        return record == null ? InventoryDecision.Rejected : Result(record);
    }
    /// <summary>
    /// A Decided record, or a Committed one whose checkpoint receipt is unconfirmed, reads as
    /// RecoveryRequired. Any other state is returned as stored.
    /// </summary>
    private InventoryDecision Result(InventoryDecisionRecord record)
    {
        return record.State == InventoryDecision.Decided ||
            record.State == InventoryDecision.Committed && store is IInventoryCheckpointStore checkpoint &&
            !checkpoint.ReceiptConfirmed(record.Source) ? InventoryDecision.RecoveryRequired : record.State;
    }
    public InventoryDecision Commit(string id)
    {
        Expire();
        var record = journal.Find(id);
        if (record == null) return InventoryDecision.Rejected;
        if (record.State == InventoryDecision.Aborted || record.State == InventoryDecision.Committed &&
            Result(record) == InventoryDecision.Committed) return record.State;
        // Any exception below becomes RecoveryRequired with a code built from its type name; for
        // example, an IOException gives PersistenceIOException.
        try
        {
            // The record reaches Decided before the store is written. Any later failure therefore
            // leaves it Decided, which Result reports as RecoveryRequired and RetryRecovery runs
            // again.
            if (record.State == InventoryDecision.Prepared)
            {
                if (!store.IsBound(record.Source))
                {
                    journal.Transition(record, InventoryDecision.Decided);
                    return Recovery("BindingUnavailable");
                }
                // If the live bytes have moved off Before, a rebase-capable store may supply new
                // images, which are recorded through journal.Decide. Otherwise the change is
                // aborted.
                if (store.Capture(record.Source).AsSpan().SequenceEqual(record.Before))
                    journal.Transition(record, InventoryDecision.Decided);
                else if (store is IInventoryImageRebase rebase && rebase.TryRebase(record.Source,
                    out var rebasedBefore, out var rebasedAfter))
                {
                    rebase.Rebind(record.Source, rebasedBefore, rebasedAfter);
                    journal.Decide(record, rebasedBefore, rebasedAfter);
                }
                else { journal.Transition(record, InventoryDecision.Aborted); return InventoryDecision.Aborted; }
            }
            if (!store.IsBound(record.Source)) return Recovery("BindingUnavailable");
            (store as IInventoryDecisionObserver)?.DecisionFlushed(record);
            var current = store.Capture(record.Source);
            // Live bytes that already equal After mean an earlier attempt applied them, so Apply
            // is skipped. Any other content is a conflict.
            if (current.AsSpan().SequenceEqual(record.Before)) store.Apply(record.Source, record.After);
            else if (!current.AsSpan().SequenceEqual(record.After)) return Recovery("InventoryImageConflict");
            if (!store.IsBound(record.Source) || !store.Capture(record.Source).AsSpan()
                .SequenceEqual(record.After)) return Recovery("ImageNotApplied");
            store.Save(record.Source);
            journal.Transition(record, InventoryDecision.Committed);
            return InventoryDecision.Committed;
        }
        catch (Exception ex) { return Recovery("Persistence" + ex.GetType().Name); }
    }
    public InventoryDecision RetryRecovery(string id)
    {
        // Only a Decided record waits for recovery; it goes forward as Commit takes it. Any other
        // record reports its status unchanged.
        var record = journal.Find(id);
        return record != null && record.State == InventoryDecision.Decided ? Commit(id) : Status(id);
    }
    private InventoryDecision Recovery(string code)
    {
        (store as IInventoryRecoveryDiagnostics)?.RecoveryRequired(code);
        return InventoryDecision.RecoveryRequired;
    }
    public InventoryDecision Rollback(string id)
    {
        var record = journal.Find(id);
        if (record == null) return InventoryDecision.Rejected;
        // Only a Prepared record can be undone. Decided and Committed records are left as they are
        // and reported through Result.
        if (record.State == InventoryDecision.Prepared)
        {
            try { journal.Transition(record, InventoryDecision.Aborted); }
            catch { return InventoryDecision.RecoveryRequired; }
        }
        return Result(record);
    }
    /// <summary>
    /// Gives 10 s plus 0.25 s per unit, with units clamped to 0..1000 and the total capped at 60.
    /// For example, 100 units gives 35 s, and 200 or more gives 60.
    /// </summary>
    public static double HoldFor(long units) =>
        Math.Min(MaxHoldSeconds, HoldSeconds + Math.Max(0L, Math.Min(units, 1000)) * 0.25);
    public void Expire()
    {
        var now = clock();
        // Also aborts deadlines more than 60 s ahead, as when the clock reads earlier than it did
        // at Prepare. A deadline of 110 at now 40 is 70 ahead and is aborted.
        foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Prepared &&
                 (now >= r.Deadline || r.Deadline - now > MaxHoldSeconds)))
            journal.Transition(record, InventoryDecision.Aborted);
    }
}
}
