using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Burrow
{
/// <summary>
/// Image arrays are copied on the way in and out, so callers cannot change journal state through
/// them.
/// </summary>
public sealed class InventoryDecisionRecord
{
    private byte[] before;
    private byte[] after;
    private readonly byte[] metadata;
    public string Id { get; }
    public string Source { get; }
    public string Fingerprint { get; }
    public double Deadline { get; }
    public InventoryDecision State { get; internal set; }
    public byte[] Before => (byte[])before.Clone();
    public byte[] After => (byte[])after.Clone();
    public byte[] Metadata => (byte[])metadata.Clone();

    internal InventoryDecisionRecord(string id, string source, string fingerprint, double deadline,
        byte[] before, byte[] after, InventoryDecision state, byte[] metadata = null)
    {
        Id = id;
        Source = source;
        Fingerprint = fingerprint;
        Deadline = deadline;
        this.before = (byte[])before.Clone();
        this.after = (byte[])after.Clone();
        this.metadata = metadata == null ? Array.Empty<byte>() : (byte[])metadata.Clone();
        State = state;
    }

    /// <summary>
    /// Only the journal may rebase a record, and only after the Decided frame has been written.
    /// </summary>
    internal void Rebase(byte[] before, byte[] after)
    {
        this.before = (byte[])before.Clone();
        this.after = (byte[])after.Clone();
    }
}

public sealed class InventoryDecisionJournal : IDisposable
{
    /// <summary>
    /// Each frame is laid out as magic, payload length, payload, then the SHA-256 of the payload;
    /// the 8 header bytes plus the 32-byte hash give the 40-byte overhead.
    /// </summary>
    private const int Magic = 0x42575231;
    private const int MaxFrame = 4 * 1024 * 1024;
    private const long MaxFile = 256L * 1024 * 1024;
    private readonly FileStream stream;
    private readonly Dictionary<string, InventoryDecisionRecord> records =
        new Dictionary<string, InventoryDecisionRecord>(StringComparer.Ordinal);
    private readonly int capacity;
    private bool disposed;
    private bool faulted;

    public InventoryDecisionJournal(string path, int capacity = 4096)
    {
        if (capacity < 1 || capacity > 4096) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // FileShare.Read keeps other writers out of the file while it stays open.
        stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        try { Read(); }
        catch { stream.Dispose(); throw; }
    }

    public InventoryDecisionRecord Find(string id) => records.TryGetValue(id, out var value) ? value : null;
    public IReadOnlyList<InventoryDecisionRecord> Snapshot() => Array.AsReadOnly(records.Values.ToArray());
    /// <summary>
    /// Admission keeps room for one more maximum-size frame, so later transitions can still be
    /// appended.
    /// </summary>
    public bool CanAdmit => !disposed && !faulted && records.Count < capacity && stream.Length < MaxFile - MaxFrame;

    public InventoryDecisionRecord Prepare(string id, string source, string fingerprint, double deadline,
        byte[] before, byte[] after, byte[] metadata = null)
    {
        Text(id); Text(source); Text(fingerprint);
        // Inputs are validated before anything is written, so a rejected prepare leaves no frame
        // behind.
        if (!CanAdmit || records.ContainsKey(id) || double.IsNaN(deadline) || double.IsInfinity(deadline) ||
            before == null || after == null || before.Length > 2080768 || after.Length > 2080768 ||
            (metadata?.Length ?? 0) > 16384)
            throw new InvalidOperationException("Journal admission denied.");
        var record = new InventoryDecisionRecord(id, source, fingerprint, deadline, before, after,
            InventoryDecision.Prepared, metadata);
        Append(record);
        records.Add(id, record);
        return record;
    }

    public void Transition(InventoryDecisionRecord record, InventoryDecision next)
    {
        if (disposed || faulted || !records.TryGetValue(record.Id, out var active) ||
            !ReferenceEquals(record, active)) throw new InvalidOperationException("Inactive journal record.");
        if (!Allowed(record.State, next)) throw new InvalidOperationException("Invalid durable inventory transition.");
        // Moving to the same state writes nothing.
        if (next == record.State) return;
        var updated = new InventoryDecisionRecord(record.Id, record.Source, record.Fingerprint, record.Deadline,
            record.Before, record.After, next, record.Metadata);
        // The frame is written and flushed before the in-memory state changes, so memory never
        // runs ahead of disk.
        Append(updated);
        record.State = next;
    }

    public void Decide(InventoryDecisionRecord record, byte[] before, byte[] after)
    {
        if (disposed || faulted || !records.TryGetValue(record.Id, out var active) ||
            !ReferenceEquals(record, active)) throw new InvalidOperationException("Inactive journal record.");
        if (record.State != InventoryDecision.Prepared || before == null || after == null ||
            before.Length > 2080768 || after.Length > 2080768)
            throw new InvalidOperationException("Invalid durable inventory transition.");
        var updated = new InventoryDecisionRecord(record.Id, record.Source, record.Fingerprint, record.Deadline,
            before, after, InventoryDecision.Decided, record.Metadata);
        Append(updated);
        record.Rebase(before, after);
        record.State = InventoryDecision.Decided;
    }

    private static bool Allowed(InventoryDecision old, InventoryDecision next)
    {
        // Allowed paths are Prepared to Decided or Aborted, and Decided to Committed or Aborted;
        // Committed and Aborted are final.
        return old == next || old == InventoryDecision.Prepared &&
            (next == InventoryDecision.Decided || next == InventoryDecision.Aborted) ||
            old == InventoryDecision.Decided && (next == InventoryDecision.Committed || next == InventoryDecision.Aborted);
    }

    private static void Text(string value)
    {
        // The strings are length-prefixed on disk; these limits keep journal identities short and
        // single-line.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            throw new InvalidDataException("Invalid journal identity.");
    }

    private void Append(InventoryDecisionRecord record)
    {
        try
        {
            using var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                // Writes version 2, which adds metadata; Read also accepts version 1.
                writer.Write((int)2);
                writer.Write(record.Id);
                writer.Write(record.Source);
                writer.Write(record.Fingerprint);
                writer.Write(record.Deadline);
                writer.Write((int)record.State);
                WriteImage(writer, record.Before);
                WriteImage(writer, record.After);
                WriteImage(writer, record.Metadata);
            }
            var payload = memory.ToArray();
            if (payload.Length > MaxFrame || stream.Length + payload.Length + 40L > MaxFile)
                throw new IOException("Journal storage capacity reached.");
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(payload.Length);
                writer.Write(payload);
                using var hasher = SHA256.Create();
                writer.Write(hasher.ComputeHash(payload));
                writer.Flush();
            }
            // Flush(true) forces the data to disk before the transition is treated as durable.
            stream.Flush(true);
        }
        catch { faulted = true; throw; }
    }

    private static void WriteImage(BinaryWriter writer, byte[] image)
    {
        writer.Write(image.Length); writer.Write(image);
    }

    private static byte[] ReadImage(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // The read limit is slightly larger than the write limit, and a length past the end of the
        // stream fails instead of over-reading.
        if (length < 0 || length > 2096128 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid inventory image.");
        return reader.ReadBytes(length);
    }

    private void Read()
    {
        if (stream.Length > MaxFile) throw new InvalidDataException("Journal too large.");
        long completeLength = 0;
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        while (stream.Position < stream.Length)
        {
            // A short tail is taken as a torn final write and truncated to the last complete
            // frame; damage earlier in the file throws instead.
            if (stream.Length - stream.Position < 8) { Truncate(completeLength); break; }
            if (reader.ReadInt32() != Magic) throw new InvalidDataException("Journal frame signature mismatch.");
            var length = reader.ReadInt32();
            if (length < 0 || length > MaxFrame) throw new InvalidDataException("Journal frame exceeds bounds.");
            if (stream.Length - stream.Position < length + 32L)
            {
                Truncate(completeLength);
                break;
            }
            var payload = reader.ReadBytes(length);
            var checksum = reader.ReadBytes(32);
            using (var hasher = SHA256.Create())
                if (!checksum.AsSpan().SequenceEqual(hasher.ComputeHash(payload)))
                    throw new InvalidDataException("Journal frame checksum mismatch.");
            InventoryDecisionRecord parsed;
            try
            {
                using var memory = new MemoryStream(payload);
                using var payloadReader = new BinaryReader(memory, Encoding.UTF8);
                var version = payloadReader.ReadInt32();
                if (version != 1 && version != 2) throw new InvalidDataException("Unknown journal version.");
                var id = payloadReader.ReadString(); var source = payloadReader.ReadString();
                var fingerprint = payloadReader.ReadString(); Text(id); Text(source); Text(fingerprint);
                var deadline = payloadReader.ReadDouble();
                if (double.IsNaN(deadline) || double.IsInfinity(deadline)) throw new InvalidDataException("Invalid deadline.");
                var state = (InventoryDecision)payloadReader.ReadInt32();
                if (state != InventoryDecision.Prepared && state != InventoryDecision.Decided &&
                    state != InventoryDecision.Committed && state != InventoryDecision.Aborted)
                    throw new InvalidDataException("Invalid decision state.");
                var before = ReadImage(payloadReader); var after = ReadImage(payloadReader);
                var metadata = version == 2 ? ReadImage(payloadReader) : Array.Empty<byte>();
                if (metadata.Length > 16384) throw new InvalidDataException("Journal metadata exceeds bounds.");
                parsed = new InventoryDecisionRecord(id, source, fingerprint, deadline, before, after, state, metadata);
                if (memory.Position != memory.Length) throw new InvalidDataException("Journal record has trailing bytes.");
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Invalid complete journal frame.", exception); }
            // Later frames may only advance state; identity, deadline and metadata must match, and
            // images may change only on Prepared to Decided.
            if (records.TryGetValue(parsed.Id, out var existing))
            {
                var prepareToDecide = existing.State == InventoryDecision.Prepared &&
                    parsed.State == InventoryDecision.Decided;
                if (parsed.Source != existing.Source || parsed.Fingerprint != existing.Fingerprint ||
                    parsed.Deadline != existing.Deadline ||
                    !prepareToDecide && (!parsed.Before.AsSpan().SequenceEqual(existing.Before) ||
                    !parsed.After.AsSpan().SequenceEqual(existing.After)) ||
                    !parsed.Metadata.AsSpan().SequenceEqual(existing.Metadata) ||
                    !Allowed(existing.State, parsed.State)) throw new InvalidDataException("Conflicting journal history.");
            }
            else if (records.Count >= capacity || parsed.State != InventoryDecision.Prepared)
                throw new InvalidDataException("Invalid journal admission history.");
            records[parsed.Id] = parsed;
            completeLength = stream.Position;
        }
        // Leaves the stream positioned at the end so appends follow the last frame.
        stream.Position = stream.Length;
    }

    private void Truncate(long complete)
    {
        stream.SetLength(complete); stream.Position = complete; stream.Flush(true);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stream.Dispose();
    }
}
}
