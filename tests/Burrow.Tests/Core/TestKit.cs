/*
 * Supplies the fakes for the participant tests: a throwaway folder for the journal file and an
 * in-memory image store that counts saves and records recovery codes. Store variants either need a
 * receipt or rebase a moved image. A Rig wires journal, store and participant together on a clock
 * the test sets, and restarting it reopens the journal from the same file so durable state can be
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Burrow;

namespace Burrow.Tests.Core;

/// <summary>A temp folder that is deleted with everything in it.</summary>
sealed class TempDir : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "burrow-tests-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Root);
    public string File(string name) => Path.Combine(Root, name);
    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
}

/// <summary>An in-memory image store; images are copied in and out.</summary>
class Store : IInventoryImageStore, IInventoryRecoveryDiagnostics
{
    /// <summary>
    /// Ordinal keys make source names case-sensitive.
    /// </summary>
    public readonly Dictionary<string, byte[]> Images = new(StringComparer.Ordinal);
    public readonly HashSet<string> Unbound = new(StringComparer.Ordinal);
    public readonly List<string> Codes = new();
    public Exception SaveFails;
    public int Saves;
    /// <summary>
    /// A source is bound only if it has an image and is not listed as unbound, so a test can unbind
    /// a source without losing its image.
    /// </summary>
    public bool IsBound(string source) => Images.ContainsKey(source) && !Unbound.Contains(source);
    /// <summary>
    /// Cloning keeps the stored image apart from the returned array; Apply clones on the way in for
    /// the same reason.
    /// </summary>
    public byte[] Capture(string source) => (byte[])Images[source].Clone();
    public void Apply(string source, byte[] image) => Images[source] = (byte[])image.Clone();
    /// <summary>
    /// Setting SaveFails makes every save throw it, and a failed save is not counted.
    /// </summary>
    public void Save(string source) { if (SaveFails != null) throw SaveFails; Saves++; }
    public void RecoveryRequired(string code) => Codes.Add(code);
}

sealed class CheckpointStore : Store, IInventoryCheckpointStore
{
    public bool Confirmed;
    public bool ReceiptConfirmed(string source) => Confirmed;
}

/// <summary>Rebases a moved image onto a new after image of {7}.</summary>
sealed class RebaseStore : Store, IInventoryImageRebase
{
    /// <summary>
    /// Any source can be rebased: the current image becomes the before image and {7} the after
    /// image.
    /// </summary>
    public bool TryRebase(string source, out byte[] before, out byte[] after) { before = Capture(source); after = new byte[] { 7 }; return true; }
    public void Rebind(string source, byte[] before, byte[] after) { }
}

/// <summary>A journal, a store holding "chest" = {1}, and a participant on a settable clock.</summary>
sealed class Rig : IDisposable
{
    readonly TempDir dir = new();
    public double Now;
    public readonly Store Store;
    public InventoryDecisionJournal Journal;
    public DurableInventoryParticipant Participant;
    /// <summary>
    /// Every rig starts with "chest" = {1}, even when a store is passed in.
    /// </summary>
    public Rig(Store store = null) { Store = store ?? new Store(); Store.Images["chest"] = new byte[] { 1 }; Open(); }
    public string JournalPath => dir.File("journal.bin");
    /// <summary>
    /// The participant reads Now through the lambda, so tests move time by setting the field.
    /// </summary>
    void Open() { Journal = new InventoryDecisionJournal(JournalPath); Participant = new DurableInventoryParticipant(Journal, Store, () => Now); }
    /// <summary>
    /// Disposing and reopening on the same path is the restart, so the new participant sees only
    /// what the journal file kept.
    /// </summary>
    public void Restart() { Journal.Dispose(); Open(); }
    public void Dispose() { Journal.Dispose(); dir.Dispose(); }
}
