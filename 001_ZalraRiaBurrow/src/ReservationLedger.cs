/*
 * Keeps a ledger of asynchronous resource reservations keyed by request identity, plus a running
 * total of units held per stack. TryReserve allocates against the source snapshots and the current
 * holds, then adds the plan's units to holds; Rollback and Expire release those units and mark the
 * record RolledBack. Records stay after rollback, so repeating the same identity returns the
 * existing record until capacity pruning removes it. Expire runs before each reservation and
 * lookup, so deadlines are enforced lazily against the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Burrow
{
    internal readonly struct TransactionKey : IEquatable<TransactionKey>
    {
        /// <summary>
        /// All four context fields take part in equality, so the same request id in another session
        /// or world is a different transaction.
        /// </summary>
        private readonly string actor, session, request; private readonly long world;
        internal TransactionKey(AsyncResourceContext id) { if (id == null) throw new ArgumentNullException("id"); actor = id.ActorId; world = id.WorldId; session = id.SessionId; request = id.RequestId; }
        public bool Equals(TransactionKey other) { return actor == other.actor && world == other.world && session == other.session && request == other.request; }
        public override bool Equals(object other) { return other is TransactionKey key && Equals(key); }
        public override int GetHashCode() { return unchecked(((actor.GetHashCode() * 397 ^ world.GetHashCode()) * 397 ^ session.GetHashCode()) * 397 ^ request.GetHashCode()); }
    }
    public sealed class ReservationRecord
    {
        public AsyncResourceContext Identity { get; }
        public AllocationPlan Plan { get; }
        public double Deadline { get; }
        public AsyncReservationState State { get; internal set; }
        internal ReservationRecord(AsyncResourceContext identity, AllocationPlan plan, double deadline) { Identity = identity; Plan = plan; Deadline = deadline; State = AsyncReservationState.Queued; }
    }
    public sealed class ReservationAdmission
    {
        public bool Accepted { get; }
        public string Code { get; }
        public ReservationRecord Record { get; }
        internal ReservationAdmission(bool accepted, string code, ReservationRecord record = null) { Accepted = accepted; Code = code; Record = record; }
    }
    public sealed class ReservationBook
    {
        private readonly Dictionary<TransactionKey, ReservationRecord> records = new Dictionary<TransactionKey, ReservationRecord>();
        private readonly Dictionary<StackKey, int> holds = new Dictionary<StackKey, int>();
        private readonly Func<double> clock;
        /// <summary>
        /// Returns a copy, so later reservations or releases do not change a dictionary that was
        /// already handed out.
        /// </summary>
        public IReadOnlyDictionary<StackKey, int> Holds { get { return new ReadOnlyDictionary<StackKey, int>(new Dictionary<StackKey, int>(holds)); } }
        /// <summary>
        /// Deadlines are clock readings plus 10, so the clock's units set how long a reservation
        /// lives.
        /// </summary>
        public ReservationBook(Func<double> monotonicClock) { clock = monotonicClock ?? throw new ArgumentNullException("monotonicClock"); }
        public ReservationAdmission TryReserve(AsyncResourceContext identity, IReadOnlyList<ResourceCost> costs, IReadOnlyList<SourceSnapshot> sources)
        {
            TransactionKey key = new TransactionKey(identity);
            // Costs are normalized first so that an existing plan's stored costs and this request
            // are compared in the same form.
            IReadOnlyList<ResourceCost> normalized = AllocationPlanner.Normalize(costs);
            // Expiring first lets an overdue record roll back before it is returned or counted
            // against the cap.
            Expire();
            if (records.TryGetValue(key, out ReservationRecord existing))
            {
                // A retry matches only when the costs agree item by item and in order. A match
                // returns the existing record even if it has since rolled back, and a mismatch
                // reports IdentityConflict without touching holds.
                bool same = existing.Plan.Costs.Count == normalized.Count && existing.Plan.Costs.Zip(normalized, (a, b) => a.ItemId == b.ItemId && a.Amount == b.Amount).All(s => s);
                return new ReservationAdmission(same, same ? "Existing" : "IdentityConflict", same ? existing : null);
            }
            // The ledger is capped at 4096 records. At the cap, rolled-back records are removed,
            // so only queued ones keep a new reservation out.
            if (records.Count >= 4096) foreach (TransactionKey done in records.Where(r => r.Value.State != AsyncReservationState.Queued).Select(r => r.Key).ToArray()) records.Remove(done);
            // Still at the cap after pruning means every remaining record is queued.
            if (records.Count >= 4096) return new ReservationAdmission(false, "LedgerCapacity");
            // Current holds go to the planner along with the sources; on failure no record is
            // added and holds stay unchanged.
            if (!AllocationPlanner.TryAllocate(normalized, sources, holds, out AllocationPlan plan)) return new ReservationAdmission(false, "InsufficientMaterials");
            // With a clock in seconds, reserving at 100.0 sets a deadline of 110.0.
            ReservationRecord record = new ReservationRecord(identity, plan, clock() + 10d);
            // Adds each allocation's units to its stack's hold, so allocations of 3 and 4 units on
            // one stack leave a hold of 7; checked turns overflow into an exception.
            foreach (Allocation allocation in plan.Allocations) { holds.TryGetValue(allocation.Key, out int value); holds[allocation.Key] = checked(value + allocation.Units); }
            records.Add(key, record);
            return new ReservationAdmission(true, "Reserved", record);
        }
        public ReservationRecord Find(AsyncResourceContext identity) { Expire(); return records.TryGetValue(new TransactionKey(identity), out ReservationRecord record) ? record : null; }
        /// <summary>
        /// Subtracts each allocation's units from its stack's hold and removes the entry once it
        /// reaches zero. It indexes holds directly, so the record's units must still be held.
        /// </summary>
        internal void Release(ReservationRecord record) { foreach (Allocation a in record.Plan.Allocations) { int next = holds[a.Key] - a.Units; if (next == 0) holds.Remove(a.Key); else holds[a.Key] = next; } }
        public AsyncReservationState Rollback(AsyncResourceContext identity)
        {
            // An unknown identity reports Rejected and changes nothing.
            if (!records.TryGetValue(new TransactionKey(identity), out ReservationRecord record)) return AsyncReservationState.Rejected;
            // Only a queued record releases its holds, so a second rollback, or one after expiry,
            // releases nothing more and just reports the current state.
            if (record.State == AsyncReservationState.Queued) { Release(record); record.State = AsyncReservationState.RolledBack; }
            return record.State;
        }
        public void Expire()
        {
            double now = clock();
            // The deadline is inclusive: a queued record due at exactly now is released and rolled
            // back.
            foreach (ReservationRecord record in records.Values.Where(r => r.State == AsyncReservationState.Queued && now >= r.Deadline).ToArray()) { Release(record); record.State = AsyncReservationState.RolledBack; }
        }
    }
}
