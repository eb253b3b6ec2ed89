/*
 * Exercises the allocation planner and the reservation book against small in-memory source
 * snapshots. AllocationTests builds sources and costs through static helpers. It checks draw
 * order, tie-breaking, hold subtraction, refusal of ambiguous input and cost normalisation,
 * comparing plans as ordered "source/stack=units" strings. ReservationBookTests gives each test a
 * fresh book whose clock reads the mutable now field, so a test moves time by assigning to it.
 * Through TryReserve, Find, Rollback and Holds it checks holds, retries under one identity,
 * expiry, rollback and a ledger capacity limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Contracts;

namespace Burrow.Tests.Core;

public class AllocationTests
{
    /// <summary>
    /// Empty hold map, so every unit in a stack counts as available.
    /// </summary>
    static readonly IReadOnlyDictionary<StackKey, int> NoHolds = new Dictionary<StackKey, int>();
    /// <summary>
    /// Every stack shares the same revision text and defaults to slot 0; only the tie-break test
    /// sets slots.
    /// </summary>
    static ItemStackSnapshot Stack(string id, string item, int units, int slot = 0) => new(id, item, units, "rev", slot);
    /// <summary>
    /// Sources built here are always eligible (fifth argument true); the ineligible case below
    /// builds its snapshot directly.
    /// </summary>
    static SourceSnapshot Source(string id, bool player, double distance, params ItemStackSnapshot[] stacks) => new(id, "owner", player, distance, true, stacks);
    static ResourceCost[] Costs(params (string Item, int Amount)[] costs) => costs.Select(c => new ResourceCost(c.Item, c.Amount)).ToArray();
    /// <summary>
    /// Flattens a plan to ordered strings, so an assertion checks both which stacks are drawn and
    /// in what order.
    /// </summary>
    static string[] Picks(AllocationPlan plan) => plan.Allocations.Select(a => a.SourceId + "/" + a.StackId + "=" + a.Units).ToArray();

    [Fact]
    public void TryAllocate_DrawsFromPlayerFirstThenByDistance()
    {
        // Six wood are needed. The player pack is drawn first despite distance 50; its empty p0
        // stack adds nothing and p1 gives 2. The remaining 4 come from "near" (distance 1), and
        // "far" (distance 9) is never touched.
        var sources = new[] {
            Source("far", false, 9, Stack("f1", "wood", 5)),
            Source("pack", true, 50, Stack("p0", "wood", 0), Stack("p1", "wood", 2)),
            Source("near", false, 1, Stack("n1", "wood", 5)) };
        Assert.True(AllocationPlanner.TryAllocate(Costs(("wood", 6)), sources, NoHolds, out var plan));
        Assert.Equal(new[] { "pack/p1=2", "near/n1=4" }, Picks(plan));
    }

    [Fact]
    public void TryAllocate_BreaksTiesBySourceIdThenSlotThenStackId()
    {
        // Both sources sit at distance 3, so order falls to source id ("a" before "b"). Within "a"
        // it falls to slot, putting y (slot 1) ahead of x (slot 2).
        var sources = new[] {
            Source("b", false, 3, Stack("z", "wood", 1)),
            Source("a", false, 3, Stack("x", "wood", 1, slot: 2), Stack("y", "wood", 1, slot: 1)) };
        Assert.True(AllocationPlanner.TryAllocate(Costs(("wood", 3)), sources, NoHolds, out var plan));
        Assert.Equal(new[] { "a/y=1", "a/x=1", "b/z=1" }, Picks(plan));
    }

    [Fact]
    public void TryAllocate_UnmetCostGivesNoPlan()
    {
        var sources = new[] { Source("chest", false, 1, Stack("s", "wood", 5), Stack("t", "stone", 9)) };
        // Stone can be met but wood needs 6 from 5, so the whole plan fails instead of returning
        // part of one, and plan comes back null.
        Assert.False(AllocationPlanner.TryAllocate(Costs(("stone", 1), ("wood", 6)), sources, NoHolds, out var plan));
        Assert.Null(plan);
    }

    [Theory]
    [InlineData(0, 5)]
    [InlineData(2, 3)]
    [InlineData(9, 0)]
    public void Available_SubtractsHoldsDownToZero(int held, int expected)
    {
        // Wood totals 5 in stack s. A hold of 2 leaves 3, and a hold of 9 clamps to 0 instead of
        // going negative; the stone stack never counts toward wood.
        var sources = new[] { Source("chest", false, 1, Stack("s", "wood", 5), Stack("t", "stone", 9)) };
        var holds = new Dictionary<StackKey, int> { [new StackKey("chest", "s")] = held };
        Assert.Equal(expected, AllocationPlanner.Available("wood", sources, holds));
    }

    [Fact]
    public void Sources_EqualDuplicateCountsOnceAndIneligibleIsSkipped()
    {
        // The first two snapshots describe the same chest with the same stacks in a different
        // order, so they count once as 2+3=5. The "locked" source is built with eligibility false,
        // and its 50 wood is ignored.
        var sources = new[] {
            Source("chest", false, 1, Stack("s", "wood", 2), Stack("t", "wood", 3)),
            Source("chest", false, 1, Stack("t", "wood", 3), Stack("s", "wood", 2)),
            new SourceSnapshot("locked", "owner", false, 0, false, new[] { Stack("l", "wood", 50) }) };
        Assert.Equal(5, AllocationPlanner.Available("wood", sources, NoHolds));
    }

    [Fact]
    public void Sources_RefuseAmbiguousInput()
    {
        // conflicting reuses one source and stack id with different units; sharedStack puts one
        // stack id under two source ids. These, a null source and a negative hold each throw
        // ArgumentException.
        var conflicting = new[] { Source("chest", false, 1, Stack("s", "wood", 2)), Source("chest", false, 1, Stack("s", "wood", 3)) };
        var sharedStack = new[] { Source("a", false, 1, Stack("s", "wood", 2)), Source("b", false, 1, Stack("s", "wood", 2)) };
        var negativeHold = new Dictionary<StackKey, int> { [new StackKey("a", "s")] = -1 };
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Available("wood", conflicting, NoHolds));
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Available("wood", sharedStack, NoHolds));
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Available("wood", new SourceSnapshot[] { null }, NoHolds));
        // Only source "a" is kept, so the negative hold points at a stack that exists.
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Available("wood", sharedStack.Take(1).ToArray(), negativeHold));
    }

    [Fact]
    public void Normalize_MergesRepeatedItemsInOrdinalOrder()
    {
        // Repeated items merge (3+2=5), and results sort ordinally, so uppercase "Stone" comes
        // before lowercase "wood".
        var merged = AllocationPlanner.Normalize(Costs(("wood", 3), ("Stone", 1), ("wood", 2)));
        Assert.Equal(new[] { ("Stone", 1), ("wood", 5) }, merged.Select(c => (c.ItemId, c.Amount)));
    }

    [Theory]
    [InlineData("wood", 0)]
    [InlineData("bad\nid", 1)]
    public void Normalize_RefusesInvalidCost(string item, int amount)
    {
        // A valid cost is paired with the bad one, and the whole list is refused: a zero amount,
        // or an item id containing a newline.
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Normalize(Costs(("wood", 1), (item, amount))));
    }

    [Fact]
    public void Normalize_RefusesMissingCostsAndOverflow()
    {
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Normalize(null));
        Assert.Throws<ArgumentException>(() => AllocationPlanner.Normalize(Array.Empty<ResourceCost>()));
        // Merging int.MaxValue and 1 for the same item surfaces as OverflowException instead of a
        // wrapped total.
        Assert.Throws<OverflowException>(() => AllocationPlanner.Normalize(Costs(("wood", int.MaxValue), ("wood", 1))));
    }
}

public class ReservationBookTests
{
    /// <summary>
    /// Clock read by the book; tests move time by assigning here.
    /// </summary>
    double now;
    readonly ReservationBook book;
    public ReservationBookTests() => book = new ReservationBook(() => now);

    /// <summary>
    /// Only the request text varies, so identities differ by it alone.
    /// </summary>
    static AsyncResourceContext Identity(string request) => new("actor", 1, "session", request);
    /// <summary>
    /// Each amount becomes its own wood cost line, so Wood(1, 2) totals the same 3 as Wood(3).
    /// </summary>
    static ResourceCost[] Wood(params int[] amounts) => amounts.Select(a => new ResourceCost("wood", a)).ToArray();
    /// <summary>
    /// One eligible chest with 5 wood in stack s, addressed by Key below.
    /// </summary>
    static readonly SourceSnapshot[] Chest = { new("chest", "owner", false, 1, true, new[] { new ItemStackSnapshot("s", "wood", 5, "rev", 0) }) };
    static readonly StackKey Key = new("chest", "s");

    [Fact]
    public void TryReserve_HoldsUnitsAgainstOtherRequests()
    {
        // r1 holds 3 of the 5 units, leaving 2, so r2 asking for 3 is refused.
        var first = book.TryReserve(Identity("r1"), Wood(3), Chest);
        Assert.Equal((true, "Reserved", AsyncReservationState.Queued), (first.Accepted, first.Code, first.Record.State));
        Assert.Equal(3, book.Holds[Key]);
        var second = book.TryReserve(Identity("r2"), Wood(3), Chest);
        Assert.Equal((false, "InsufficientMaterials"), (second.Accepted, second.Code));
    }

    [Fact]
    public void TryReserve_SameIdentityRetriesOrConflicts()
    {
        var first = book.TryReserve(Identity("r1"), Wood(3), Chest);
        // A retry under the same identity whose costs total the same 3 returns the existing record
        // and adds no hold. Asking for 4 under that identity conflicts and returns no record.
        var retry = book.TryReserve(Identity("r1"), Wood(1, 2), Chest);
        Assert.Equal((true, "Existing"), (retry.Accepted, retry.Code));
        Assert.Same(first.Record, retry.Record);
        Assert.Equal(3, book.Holds[Key]);
        var conflict = book.TryReserve(Identity("r1"), Wood(4), Chest);
        Assert.Equal((false, "IdentityConflict"), (conflict.Accepted, conflict.Code));
        Assert.Null(conflict.Record);
    }

    [Fact]
    public void Expiry_RollsBackAndReleasesHolds()
    {
        book.TryReserve(Identity("r1"), Wood(5), Chest);
        // Reserved at time 0, the record is still Queued at 9.9 and rolled back at exactly 10. Its
        // 5 units are then released, so r2 can take them all.
        now = 9.9;
        Assert.Equal(AsyncReservationState.Queued, book.Find(Identity("r1")).State);
        now = 10;
        Assert.Equal(AsyncReservationState.RolledBack, book.Find(Identity("r1")).State);
        Assert.Empty(book.Holds);
        Assert.Equal("Reserved", book.TryReserve(Identity("r2"), Wood(5), Chest).Code);
    }

    [Fact]
    public void Rollback_ReleasesHoldsOnlyOnce()
    {
        book.TryReserve(Identity("r1"), Wood(2), Chest);
        book.TryReserve(Identity("r2"), Wood(3), Chest);
        // A second rollback of r1 returns RolledBack again without releasing its 2 units twice, so
        // r2's 3 stay held. An unknown identity reports Rejected.
        Assert.Equal(AsyncReservationState.RolledBack, book.Rollback(Identity("r1")));
        Assert.Equal(AsyncReservationState.RolledBack, book.Rollback(Identity("r1")));
        Assert.Equal(3, book.Holds[Key]);
        Assert.Equal(AsyncReservationState.Rejected, book.Rollback(Identity("unknown")));
    }

    [Fact]
    public void TryReserve_RefusesPastLedgerCapacityUntilOneRollsBack()
    {
        // 5000 units means stock never limits the 4096 one-unit reservations, so the refusal after
        // them comes from the record count. Rolling back r0 frees a place.
        var big = new[] { new SourceSnapshot("chest", "owner", false, 1, true, new[] { new ItemStackSnapshot("s", "wood", 5000, "rev", 0) }) };
        for (int i = 0; i < 4096; i++) Assert.True(book.TryReserve(Identity("r" + i), Wood(1), big).Accepted);
        Assert.Equal("LedgerCapacity", book.TryReserve(Identity("next"), Wood(1), big).Code);
        book.Rollback(Identity("r0"));
        Assert.Equal("Reserved", book.TryReserve(Identity("next"), Wood(1), big).Code);
    }

    [Theory]
    [InlineData(true, false, AsyncReservationState.Rejected)]
    [InlineData(true, true, AsyncReservationState.Unknown)]
    [InlineData(false, false, AsyncReservationState.Unknown)]
    public void ReservationAnswers_RejectOnlyWhenLedgerOpenAndUnrecorded(bool open, bool recorded, AsyncReservationState expected)
    {
        // Per the rows, NotQueued maps to Rejected only when the ledger is open and the request
        // was not recorded; otherwise the answer is Unknown.
        Assert.Equal(expected, ReservationAnswers.State(ReservationAnswers.NotQueued(open, recorded)));
    }
}
