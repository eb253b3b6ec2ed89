/*
 * Tests InventoryDecisionJournal, a file-backed journal whose records move from Prepared to
 * Decided and Committed, or to Aborted. Each test gets a temporary directory and journal path,
 * disposed with the class. Tests cover recovery from torn or corrupt files on reopen, capacity and
 * transition rules, and archiving settled records with a settled index and marker file. They also
 * cover the durable id list and recovery backups.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZalraRia.Burrow;
using static ZalraRia.Burrow.InventoryDecision;

namespace Burrow.Tests.Core;

public class JournalTests : IDisposable
{
    readonly TempDir dir = new();
    readonly string path;
    public JournalTests() => path = dir.File("j.bin");
    public void Dispose() => dir.Dispose();
    /// <summary>
    /// Shorthand for the byte payloads passed to Prepare.
    /// </summary>
    static byte[] B(params byte[] bytes) => bytes;

    [Theory]
    [InlineData(3)]
    [InlineData(20)]
    public void Reopen_CutsTornTailBackToLastFrame(int tornBytes)
    {
        long intact;
        using (var j = new InventoryDecisionJournal(path))
        {
            var record = j.Prepare("a", "chest", "fp", 1, B(1), B(2));
            // Length after Prepare, before the Decided transition. Setting the file to this length
            // plus 3 or 20 leaves only part of the Decided frame. Reopening cuts that part away,
            // so the record reads as Prepared and the file shrinks back to this length.
            intact = new FileInfo(path).Length;
            j.Transition(record, Decided);
        }
        using (var file = new FileStream(path, FileMode.Open)) file.SetLength(intact + tornBytes);
        using (var j = new InventoryDecisionJournal(path)) Assert.Equal(Prepared, j.Find("a").State);
        Assert.Equal(intact, new FileInfo(path).Length);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(12)]
    public void Reopen_RefusesCorruptCompleteFrame(int offset)
    {
        using (var j = new InventoryDecisionJournal(path)) j.Prepare("a", "chest", "fp", 1, B(1), B(2));
        var bytes = File.ReadAllBytes(path);
        // Flipping byte 0 or 12 damages a complete frame, not a torn tail, so the constructor
        // throws instead of truncating.
        bytes[offset] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new InventoryDecisionJournal(path));
    }

    [Fact]
    public void Journal_RefusesDuplicateOverCapacityAndInvalidTransitions()
    {
        // With capacity 2, a duplicate id, a third record and a transition out of Aborted are
        // refused. So is a transition on a record from another journal, and reopening the
        // two-record file with capacity 1 fails.
        using (var j = new InventoryDecisionJournal(path, 2))
        {
            var a = j.Prepare("a", "chest", "fp", 1, B(1), B(2));
            Assert.Throws<InvalidOperationException>(() => j.Prepare("a", "chest", "fp", 1, B(1), B(2)));
            j.Prepare("b", "chest", "fp", 1, B(1), B(2));
            Assert.False(j.CanAdmit);
            Assert.Throws<InvalidOperationException>(() => j.Prepare("c", "chest", "fp", 1, B(1), B(2)));
            j.Transition(a, Aborted);
            Assert.Throws<InvalidOperationException>(() => j.Transition(a, Committed));
            using var other = new InventoryDecisionJournal(dir.File("other.bin"));
            Assert.Throws<InvalidOperationException>(() => other.Transition(a, Aborted));
        }
        Assert.Throws<InvalidDataException>(() => new InventoryDecisionJournal(path, 1));
    }

    [Fact]
    public void ArchiveSettled_MovesSettledRecordsAndIndexesThem()
    {
        using (var j = new InventoryDecisionJournal(path))
        {
            j.Transition(j.Prepare("gone", "s1", "fp1", 1, B(1), B(2)), Aborted);
            var done = j.Prepare("done", "s2", "fp2", 1, B(1), B(2));
            j.Transition(done, Decided);
            j.Transition(done, Committed);
            j.Prepare("live", "s3", "fp3", 1, B(1), B(2));
        }
        // Fixed clock, so the archive file name built from its ticks is predictable.
        var when = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Returns 2: "gone" (Aborted) and "done" (Committed, which the predicate confirms as
        // durable) move out, while "live" is still Prepared and stays. An archived id cannot be
        // prepared again.
        Assert.Equal(2, InventoryDecisionJournal.ArchiveSettled(path, () => when, id => id == "done"));
        using (var j = new InventoryDecisionJournal(path))
        {
            Assert.Equal(new[] { "live" }, j.Snapshot().Select(r => r.Id));
            Assert.True(j.TryGetSettled("done", out var fingerprint, out var state));
            Assert.Equal(("fp2", Committed), (fingerprint, state));
            Assert.Throws<InvalidOperationException>(() => j.Prepare("gone", "s1", "fp1", 1, B(1), B(2)));
        }
        var archived = InventoryDecisionJournal.ReadArchived(Path.Combine(dir.Root, "archive", "j.bin." + when.Ticks + ".bin"));
        Assert.Equal(new[] { ("done", Committed), ("gone", Aborted) }, archived.Select(r => (r.Id, r.State)).OrderBy(r => r.Id));
        Assert.True(File.Exists(path + InventoryDecisionJournal.ArchiveMarkerSuffix));
        // The second pass archives nothing because no settled records remain in the journal.
        Assert.Equal(0, InventoryDecisionJournal.ArchiveSettled(path, () => when, id => true));
    }

    [Fact]
    public void ArchiveSettled_KeepsCommittedWithoutDurableConfirmation()
    {
        using (var j = new InventoryDecisionJournal(path))
        {
            var done = j.Prepare("done", "s", "fp", 1, B(1), B(2));
            j.Transition(done, Decided);
            j.Transition(done, Committed);
        }
        // With no durable confirmation given, the Committed record stays in the journal and is
        // absent from the settled index.
        Assert.Equal(0, InventoryDecisionJournal.ArchiveSettled(path));
        using var reopened = new InventoryDecisionJournal(path);
        Assert.Equal(Committed, reopened.Find("done").State);
        Assert.False(reopened.TryGetSettled("done", out _, out _));
    }

    [Fact]
    public void SettledIndex_IgnoresTornLineAndRefusesBadLine()
    {
        // Settled index line: S1, base64 id, base64 fingerprint and numeric state, tab-separated
        // and ending in a newline.
        string Line(string id, int state) => "S1\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(id)) + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("fp")) + "\t" + state + "\n";
        // A trailing line without a newline is treated as torn and ignored. A complete line whose
        // state is Prepared is refused, since only settled states belong in the index.
        File.WriteAllText(path + InventoryDecisionJournal.SettledSuffix, Line("a", (int)Aborted) + "S1\ttorn");
        using (var j = new InventoryDecisionJournal(path)) Assert.Equal(new[] { "a" }, j.SettledIds);
        File.WriteAllText(path + InventoryDecisionJournal.SettledSuffix, Line("a", (int)Prepared));
        Assert.Throws<InvalidDataException>(() => new InventoryDecisionJournal(path));
    }

    [Fact]
    public void DurableList_AppendsAfterCuttingTornLineAndWritesNothingForBadId()
    {
        // The existing list ends in a torn "D1\tpart" line, which appending cuts off before
        // writing. Ids may contain tabs because they are stored base64. An empty id makes the call
        // throw, and "ok" from that call is never written.
        File.WriteAllText(path + InventoryDecisionJournal.DurableSuffix, "D1\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("a")) + "\nD1\tpart");
        InventoryDecisionJournal.AppendDurable(path, new[] { "b\tc" });
        Assert.Throws<InvalidDataException>(() => InventoryDecisionJournal.AppendDurable(path, new[] { "ok", "" }));
        Assert.Equal(new[] { "a", "b\tc" }, InventoryDecisionJournal.ReadDurable(path).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void BackupRecovery_CopiesJournalHoldingTheDecidedRecord()
    {
        using var j = new InventoryDecisionJournal(path);
        var record = j.Prepare("a", "chest", "fp", 1, B(1), B(2));
        // A backup is allowed only once the record is Decided. The copy reads back as a journal
        // holding that record, and repeating the call returns the same path.
        Assert.Throws<InvalidOperationException>(() => j.BackupRecovery("a"));
        j.Transition(record, Decided);
        var backup = j.BackupRecovery("a");
        Assert.Equal(Decided, InventoryDecisionJournal.ReadArchived(backup).Single().State);
        Assert.Equal(backup, j.BackupRecovery("a"));
    }
}
