/*
 * Exercises the journalled two-phase participant through the Rig from the test kit. Each test
 * prepares a transaction against the in-memory store, then drives commit, rollback, expiry or a
 * journal restart. It then checks the decision reported, the store image and what the store saved
 * or logged. The second class runs the one-call chest take on the same participant. It checks that
 * delivery happens only once a commit has really been applied, including late payment through the
 * recovery tracker.
 */
using System;
using System.IO;
using Xunit;
using ZalraRia.Burrow;
using static ZalraRia.Burrow.InventoryDecision;

namespace Burrow.Tests.Core;

public class ParticipantTests
{
    /// <summary>
    /// Lets a byte image be written inline, so B(1) is the one-byte image the rig puts in "chest".
    /// </summary>
    static byte[] B(params byte[] bytes) => bytes;

    [Fact]
    public void PrepareThenCommit_AppliesSavesAndReleasesSource()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        // Prepare takes the transaction id, the source, "fp", the image the store must hold now
        // and the image to write; {1} matches the rig's chest, so it is prepared and the chest
        // becomes held.
        Assert.Equal(Prepared, p.Prepare("t", "chest", "fp", B(1), B(2)));
        Assert.True(p.IsHeld("chest"));
        Assert.Equal(Committed, p.Commit("t"));
        Assert.Equal(B(2), rig.Store.Images["chest"]);
        Assert.False(p.IsHeld("chest"));
        // A second commit of the same id returns the stored outcome without saving again, which
        // the single save count below confirms.
        Assert.Equal(Committed, p.Commit("t"));
        Assert.Equal(1, rig.Store.Saves);
        Assert.Equal(Committed, p.Status("t"));
    }

    [Fact]
    public void Prepare_RetryReturnsStoredOutcomeOnlyForIdenticalRequest()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        p.Prepare("t", "chest", "fp", B(1), B(2), Array.Empty<byte>());
        // A retry under the same id with the same images returns the first outcome.
        Assert.Equal(Prepared, p.Prepare("t", "chest", "fp", B(1), B(2)));
        // Changing the after image under an id already used is rejected rather than prepared
        // again.
        Assert.Equal(Rejected, p.Prepare("t", "chest", "fp", B(1), B(3)));
    }

    [Fact]
    public void Prepare_RejectsStaleUnboundOrHeldSource()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        // {9} does not match the chest's {1}, so the source is stale.
        Assert.Equal(Rejected, p.Prepare("stale", "chest", "fp", B(9), B(2)));
        // "nowhere" has no image in the store, so it is not bound.
        Assert.Equal(Rejected, p.Prepare("unbound", "nowhere", "fp", B(1), B(2)));
        p.Prepare("first", "chest", "fp", B(1), B(2));
        // "first" already holds the chest, so a second transaction on the same source is refused.
        Assert.Equal(Rejected, p.Prepare("second", "chest", "fp", B(1), B(2)));
        // A rejected prepare is still recorded, so Status reports Rejected for its id.
        Assert.Equal(Rejected, p.Status("stale"));
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(0)]
    [InlineData(60.5)]
    public void Prepare_RejectsHoldOutsideRange(double hold)
    {
        using var rig = new Rig();
        // NaN, zero and 60.5 are all refused as hold lengths.
        Assert.Equal(Rejected, rig.Participant.Prepare("t", "chest", "fp", B(1), B(2), null, hold));
    }

    [Theory]
    [InlineData(9.9, Prepared)]
    [InlineData(10, Aborted)]
    [InlineData(-50.5, Aborted)]
    public void Expire_AbortsOverdueOrFarFutureDeadline(double later, InventoryDecision expected)
    {
        using var rig = new Rig();
        rig.Participant.Prepare("t", "chest", "fp", B(1), B(2));
        rig.Now = later;
        Assert.Equal(expected, rig.Participant.Status("t"));
    }

    [Fact]
    public void Rollback_AbortsPreparedAndCommitThenReportsAborted()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        p.Prepare("t", "chest", "fp", B(1), B(2));
        // After rollback, a commit reports Aborted and the chest still holds its before image {1};
        // ids the journal never saw are rejected by both calls.
        Assert.Equal(Aborted, p.Rollback("t"));
        Assert.Equal(Aborted, p.Commit("t"));
        Assert.Equal(B(1), rig.Store.Images["chest"]);
        Assert.Equal(Rejected, p.Rollback("unknown"));
        Assert.Equal(Rejected, p.Commit("unknown"));
    }

    [Theory]
    [InlineData(false, Aborted)]
    [InlineData(true, RecoveryRequired)]
    public void Restart_AbortsPreparedAndUnappliedSalvage(bool salvageApplied, InventoryDecision salvageAfter)
    {
        using var rig = new Rig();
        // s2 holds the after image {2} when the salvage counts as applied, otherwise the before
        // image {1}.
        rig.Store.Images["s2"] = salvageApplied ? B(2) : B(1);
        rig.Store.Images["s3"] = B(1);
        var j = rig.Journal;
        // Entries are written straight into the journal, bypassing the participant, so only the
        // restart can settle them: "open" is only prepared, while the other two reach Decided.
        j.Prepare("open", "chest", "fp", 5, B(1), B(2));
        // The extra image argument appears only on the "salvage" entry.
        j.Transition(j.Prepare("salvage", "s2", "fp", 5, B(1), B(2), B(1)), Decided);
        j.Transition(j.Prepare("plain", "s3", "fp", 5, B(1), B(2)), Decided);
        // After the restart, an entry that is only prepared is aborted. A decided entry with the
        // extra image is aborted when s2 was not yet written and needs recovery when it was. A
        // decided entry without it needs recovery even though s3 still holds {1}.
        rig.Restart();
        Assert.Equal(Aborted, rig.Participant.Status("open"));
        Assert.Equal(salvageAfter, rig.Participant.Status("salvage"));
        Assert.Equal(RecoveryRequired, rig.Participant.Status("plain"));
    }

    [Theory]
    [InlineData(false, Aborted, 9)]
    [InlineData(true, Committed, 7)]
    public void Commit_MovedImageAbortsUnlessStoreRebases(bool rebase, InventoryDecision expected, byte image)
    {
        // RebaseStore answers a moved image with a new after image of {7}.
        using var rig = new Rig(rebase ? new RebaseStore() : new Store());
        rig.Participant.Prepare("t", "chest", "fp", B(1), B(2));
        // Moving the chest to {9} after prepare makes the prepared before image stale at commit.
        rig.Store.Images["chest"] = B(9);
        // The plain store aborts and leaves {9}; the rebasing store commits {7}. After the restart
        // the journal holds the same state and, for the rebase, the new after image, so the rebase
        // is journalled and not only applied.
        Assert.Equal(expected, rig.Participant.Commit("t"));
        Assert.Equal(B(image), rig.Store.Images["chest"]);
        rig.Restart();
        Assert.Equal(expected, rig.Journal.Find("t").State);
        if (rebase) Assert.Equal(B(7), rig.Journal.Find("t").After);
    }

    [Fact]
    public void Commit_UnboundSourceGoesForwardThroughRecovery()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        p.Prepare("t", "chest", "fp", B(1), B(2));
        // Unbinding makes the source unbound while its image stays in place.
        rig.Store.Unbound.Add("chest");
        // A decided transaction can neither be applied nor undone while unbound, so commit and
        // rollback both report RecoveryRequired and nothing is applied.
        Assert.Equal(RecoveryRequired, p.Commit("t"));
        Assert.Equal(RecoveryRequired, p.Rollback("t"));
        Assert.False(p.Applied("t"));
        rig.Store.Unbound.Clear();
        // Once the source is bound again, retrying the commit finishes it forward.
        Assert.Equal(Committed, p.Commit("t"));
        Assert.True(p.Applied("t"));
        // The diagnostic code is logged once, for the unbound attempt only.
        Assert.Equal(new[] { "BindingUnavailable" }, rig.Store.Codes);
    }

    [Fact]
    public void Commit_ReportsConflictingImageAndFailedSave()
    {
        using var rig = new Rig();
        var p = rig.Participant;
        p.Prepare("t", "chest", "fp", B(1), B(2));
        rig.Store.Unbound.Add("chest");
        p.Commit("t");
        rig.Store.Unbound.Clear();
        // {5} is neither the before image {1} nor the after image {2}, so the retry reports a
        // conflict.
        rig.Store.Images["chest"] = B(5);
        Assert.Equal(RecoveryRequired, p.Commit("t"));
        rig.Store.Images["chest"] = B(1);
        // With the before image back, the write goes through but the save throws. The commit
        // counts as applied while still reporting RecoveryRequired, and the logged code names the
        // exception type.
        rig.Store.SaveFails = new IOException();
        Assert.Equal(RecoveryRequired, p.Commit("t"));
        Assert.True(p.Applied("t"));
        // Codes arrive in the order the failures happened.
        Assert.Equal(new[] { "BindingUnavailable", "InventoryImageConflict", "PersistenceIOException" }, rig.Store.Codes);
    }

    [Fact]
    public void CheckpointStore_KeepsCommitInRecoveryUntilReceiptConfirmed()
    {
        var store = new CheckpointStore();
        using var rig = new Rig(store);
        rig.Participant.Prepare("t", "chest", "fp", B(1), B(2));
        // A checkpoint store needs a receipt. Commit returns Committed, but Status stays
        // RecoveryRequired and the chest stays held until ReceiptConfirmed turns true.
        Assert.Equal(Committed, rig.Participant.Commit("t"));
        Assert.Equal(RecoveryRequired, rig.Participant.Status("t"));
        Assert.True(rig.Participant.IsHeld("chest"));
        store.Confirmed = true;
        Assert.Equal(Committed, rig.Participant.Status("t"));
        Assert.False(rig.Participant.IsHeld("chest"));
    }

    [Theory]
    [InlineData(-5, 10)]
    [InlineData(100, 35)]
    [InlineData(5000, 60)]
    public void HoldFor_GrowsPerUnitUpToCap(long units, double seconds)
    {
        // The cases fix the curve: a negative count gets the 10-second floor, 100 units give 35
        // seconds, and 5000 units hit the 60-second cap.
        Assert.Equal(seconds, DurableInventoryParticipant.HoldFor(units));
    }
}

public class ChestItemTakeTests
{
    static byte[] B(params byte[] bytes) => bytes;

    [Theory]
    [InlineData("none", ChestItemTake.Taken, Committed, 1)]
    [InlineData("stale", ChestItemTake.Unavailable, Rejected, 0)]
    [InlineData("decide throws", ChestItemTake.Unavailable, Aborted, 0)]
    [InlineData("image moved", ChestItemTake.Changed, Aborted, 0)]
    [InlineData("unbound", ChestItemTake.Pending, RecoveryRequired, 0)]
    [InlineData("save fails", ChestItemTake.Taken, RecoveryRequired, 1)]
    public void Run_DeliversOnlyWhenCommitApplied(string trouble, int code, InventoryDecision state, int deliveries)
    {
        using var rig = new Rig();
        var store = rig.Store;
        store.Images["take"] = B(1);
        if (trouble == "save fails") store.SaveFails = new IOException();
        // The decide action is the hook each case uses to inject its trouble while the take is in
        // flight; null means no trouble.
        Action decide = trouble switch
        {
            "decide throws" => () => throw new InvalidOperationException(),
            "image moved" => () => store.Images["take"] = B(9),
            "unbound" => () => store.Unbound.Add("take"),
            _ => null,
        };
        int delivered = 0;
        // "stale" passes {5} while the store holds {1}.
        var before = trouble == "stale" ? B(5) : B(1);
        // Run returns a take code and reports the journal decision through result. Delivery counts
        // only when the commit was applied, so a failed save still delivers once but an unbound
        // source delivers nothing.
        Assert.Equal(code, ChestItemTake.Run(rig.Participant, "take", "fp", before, B(2), decide, () => delivered++, out var result));
        Assert.Equal(state, result);
        Assert.Equal(deliveries, delivered);
    }

    [Fact]
    public void Recovery_PaysPendingTakeOnceWhenApplied()
    {
        using var rig = new Rig();
        rig.Store.Images["take"] = B(1);
        int delivered = 0;
        var recovery = new ChestTakeRecovery();
        // Unbinding during decide leaves the take Pending with nothing delivered.
        int code = ChestItemTake.Run(rig.Participant, "take", "fp", B(1), B(2), () => rig.Store.Unbound.Add("take"), () => delivered++, out var state);
        // Observe records the pending id together with the delivery to run later.
        recovery.Observe("take", code, () => delivered++);
        Assert.Equal("take", recovery.PendingId);
        // Pay refuses while the decision still needs recovery.
        Assert.False(recovery.Pay(rig.Participant, "take", state));
        rig.Store.Unbound.Clear();
        state = rig.Participant.Commit("take");
        // After the commit completes, Pay delivers once and a second Pay does nothing. The pending
        // id is cleared, so the total stays 1.
        Assert.True(recovery.Pay(rig.Participant, "take", state));
        Assert.False(recovery.Pay(rig.Participant, "take", state));
        Assert.Equal(1, delivered);
        Assert.Null(recovery.PendingId);
    }

    [Fact]
    public void Recovery_DropsOnSettledResultAndPaysPreferredDelivery()
    {
        using var rig = new Rig();
        var recovery = new ChestTakeRecovery();
        recovery.Observe("a", ChestItemTake.Pending, () => { });
        // A settled code such as Changed drops the pending entry.
        recovery.Observe("a", ChestItemTake.Changed, null);
        Assert.False(recovery.Waiting("a"));
        rig.Participant.Prepare("b", "chest", "fp", B(1), B(2));
        rig.Participant.Commit("b");
        string paid = null;
        recovery.Observe("b", ChestItemTake.Pending, () => paid = "deliver");
        // When Pay is given its own delivery action, it runs that one instead of the one observed.
        Assert.True(recovery.Pay(rig.Participant, "b", Committed, () => paid = "prefer"));
        Assert.Equal("prefer", paid);
    }
}
