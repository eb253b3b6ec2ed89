/*
 * Serializes transfer requests, receipts and owner commands to binary with BinaryWriter and parses
 * them back with strict checks: a leading version int of 1 on requests and receipts, a 16 KiB cap
 * on whole packets and on each blob, text of at most 128 characters without NUL, CR or LF, and no
 * trailing bytes. Any violation throws InvalidDataException. TransferCodec and OwnerTransferCodec
 * expose these routines through IOperationCodec, the owner variant wrapping a fully encoded
 * request inside a command. TransferRetry paces discovery retries with capped exponential backoff
 * and an attempt bound, and TransferPassGate paces passes with a short busy interval and a growing
 * stall delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Burrow.Resources;
using ZalraRia.Cyribex.Crucible;

namespace Burrow.SharedTransfers;
using Version = System.Version;

/// <summary>
/// Written as an Int32 in receipts, so the numeric order 0, 1, 2 is part of the format and Receipt
/// rejects anything outside it.
/// </summary>
internal enum TransferDisposition { Applied, Denied, Recovery }

/// <summary>Bounded binary packets for transfer requests, receipts and owner commands.</summary>
internal static class TransferWire
{
    internal static readonly Version Version = new(1, 0);
    internal const string Operation = "cyribex.burrow.transfer";
    internal const string Command = "cyribex.burrow.transfer.owner";
    /// <summary>
    /// Bounds the whole packet and also each blob inside it, in bytes.
    /// </summary>
    internal const int Maximum = 16 * 1024;
    internal static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Yields 64 lowercase hex characters, the SHA-256 digest with BitConverter's dashes
        // removed.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));
    internal static byte[] Encode(TransferRequest value) => Write(w => Request(w, value));
    internal static TransferRequest Decode(byte[] bytes) => Read(bytes, Request);
    internal static byte[] Encode(TransferReceipt value) => Write(w =>
    {
        w.Write(1); Text(w, value.Root); Text(w, value.Actor); w.Write(value.World); Text(w, value.Chest); Text(w, value.Kind);
        // Reason may be empty, and a null Reason or Payload is written as empty, so both come back
        // as empty rather than null.
        w.Write((int)value.Disposition); Text(w, value.Reason ?? "", true); Blob(w, value.Payload ?? Array.Empty<byte>());
    });
    internal static TransferReceipt Receipt(byte[] bytes) => Read(bytes, r =>
    {
        if (r.ReadInt32() != 1) throw new InvalidDataException("Transfer receipt version.");
        var value = new TransferReceipt { Root = Text(r), Actor = Text(r), World = r.ReadInt64(), Chest = Text(r), Kind = Text(r), Disposition = (TransferDisposition)r.ReadInt32(), Reason = Text(r, true), Payload = Blob(r) };
        // A zero World is rejected. A disposition number outside Applied through Recovery is
        // rejected rather than cast into an undefined enum value.
        if (value.World == 0 || value.Disposition < TransferDisposition.Applied || value.Disposition > TransferDisposition.Recovery) throw new InvalidDataException("Transfer receipt identity.");
        return value;
    });
    /// <summary>
    /// The inner request is encoded on its own and embedded as a blob, so it must fit the bound by
    /// itself and is decoded with its own trailing-data check.
    /// </summary>
    internal static byte[] Encode(OwnerCommand value) => Write(w => { Text(w, value.SenderPeer); Blob(w, Encode(value.Request)); });
    internal static OwnerCommand CommandValue(byte[] bytes) => Read(bytes, r => new OwnerCommand { SenderPeer = Text(r), Request = Decode(Blob(r)) });
    private static void Request(BinaryWriter w, TransferRequest value)
    {
        w.Write(1); Text(w, value.Root); Text(w, value.Actor); w.Write(value.World); Text(w, value.Session); Text(w, value.Chest);
        Text(w, value.Kind); Blob(w, value.Body); Blob(w, value.Expected);
    }
    private static TransferRequest Request(BinaryReader r)
    {
        if (r.ReadInt32() != 1) throw new InvalidDataException("Transfer request version.");
        var value = new TransferRequest { Root = Text(r), Actor = Text(r), World = r.ReadInt64(), Session = Text(r), Chest = Text(r), Kind = Text(r), Body = Blob(r), Expected = Blob(r) };
        // Expected must be exactly 32 bytes, and Kind must match one of the five names exactly,
        // case included.
        if (value.World == 0 || value.Expected.Length != 32 || !new[] { "Burrow_Take", "Burrow_Put", "Burrow_Move", "Burrow_TakeAll", "Burrow_StackAll" }.Contains(value.Kind)) throw new InvalidDataException("Transfer request scope.");
        return value;
    }
    private static byte[] Write(Action<BinaryWriter> action)
    {
        // leaveOpen keeps the stream usable after disposing the writer flushes it, so the length
        // check sees every byte.
        using var memory = new MemoryStream(); using (var writer = new BinaryWriter(memory, Encoding.UTF8, true)) action(writer);
        // The bound is checked only after the whole packet is built, so an oversized value is
        // fully serialized before it fails.
        if (memory.Length > Maximum) throw new InvalidDataException("Transfer packet exceeds bound."); return memory.ToArray();
    }
    private static T Read<T>(byte[] bytes, Func<BinaryReader, T> read)
    {
        if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Transfer packet exceeds bound.");
        using var memory = new MemoryStream(bytes, false); using var reader = new BinaryReader(memory, Encoding.UTF8);
        // A short packet fails inside read with BinaryReader's EndOfStreamException; a packet with
        // extra bytes fails here.
        var value = read(reader); if (memory.Position != memory.Length) throw new InvalidDataException("Transfer packet trailing data."); return value;
    }
    private static void Text(BinaryWriter writer, string value, bool empty = false) { Validate(value!, empty); writer.Write(value); }
    private static string Text(BinaryReader reader, bool empty = false) { var value = reader.ReadString(); Validate(value, empty); return value; }
    /// <summary>
    /// Length is counted in UTF-16 chars, not encoded bytes; blank text passes only where empty is
    /// true, as for a receipt's Reason.
    /// </summary>
    private static void Validate(string? value, bool empty) { if (value == null || (!empty && string.IsNullOrWhiteSpace(value)) || value.Length > 128 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new InvalidDataException("Transfer text identity."); }
    private static void Blob(BinaryWriter writer, byte[] bytes)
    {
        if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Transfer body bound.");
        writer.Write(bytes.Length); writer.Write(bytes);
    }
    private static byte[] Blob(BinaryReader reader)
    {
        // Comparing count with the bytes remaining stops ReadBytes from returning a short array
        // for a truncated packet.
        var count = reader.ReadInt32(); if (count < 0 || count > Maximum || count > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Transfer body bound.");
        return reader.ReadBytes(count);
    }
}

/// <summary>
/// Plain adapter; OwnerTransferCodec below differs only in its request type, and both share receipt
/// encoding.
/// </summary>
internal sealed class TransferCodec : IOperationCodec<TransferRequest, TransferReceipt>
{
    public byte[] EncodeRequest(TransferRequest request) => TransferWire.Encode(request);
    public TransferRequest DecodeRequest(byte[] bytes) => TransferWire.Decode(bytes);
    public byte[] EncodeReply(TransferReceipt receipt) => TransferWire.Encode(receipt);
    public TransferReceipt DecodeReply(byte[] bytes) => TransferWire.Receipt(bytes);
}

internal sealed class OwnerTransferCodec : IOperationCodec<OwnerCommand, TransferReceipt>
{
    public byte[] EncodeRequest(OwnerCommand request) => TransferWire.Encode(request);
    public OwnerCommand DecodeRequest(byte[] bytes) => TransferWire.CommandValue(bytes);
    public byte[] EncodeReply(TransferReceipt receipt) => TransferWire.Encode(receipt);
    public TransferReceipt DecodeReply(byte[] bytes) => TransferWire.Receipt(bytes);
}

internal sealed class TransferRetry
{
    /// <summary>Bound direct discovery retries before an explicit reset.</summary>
    internal const int MaxAttempts = 8;
    internal const double FirstDelay = 1.0, MaxDelay = 30.0;
    private int failures;
    private double retryAt;
    internal bool Exhausted => failures >= MaxAttempts;
    internal bool Due(double now) => !Exhausted && now >= retryAt;
    /// <summary>Returns true when this failure spends the bound; the exhausted state holds until <see cref="Rearm"/> or <see cref="Reset"/>.</summary>
    internal bool Failed(double now)
    {
        // Failures after exhaustion are ignored and return false, so only the failure that reaches
        // the bound reports true.
        if (Exhausted) return false;
        failures++;
        // The delay doubles from 1: failures one to five wait 1, 2, 4, 8 and 16, the sixth onward
        // would wait 32 but is capped at 30, and the eighth failure returns true.
        retryAt = now + Math.Min(MaxDelay, FirstDelay * Math.Pow(2, failures - 1));
        return Exhausted;
    }
    /// <summary>
    /// Rearm makes a retry due at now, while Reset sets retryAt to 0, which is due for any
    /// non-negative clock.
    /// </summary>
    internal void Rearm(double now) { failures = 0; retryAt = now; }
    internal void Reset() { failures = 0; retryAt = 0; }
    /// <summary>Earliest retry, infinite once the bound is spent, for sleeping the loop.</summary>
    internal double NextAt => Exhausted ? double.PositiveInfinity : retryAt;
}

internal sealed class TransferPassGate
{
    /// <summary>Re-evaluation interval while a pass is working.</summary>
    internal const double Busy = 0.25;
    /// <summary>Cap on the stall backoff.</summary>
    internal const double MaxStalled = 5;
    private double nextAt;
    /// <summary>Stall window being waited out, growing toward <see cref="MaxStalled"/>.</summary>
    private double delay;
    /// <summary>
    /// A signal forces a pass regardless of the schedule.
    /// </summary>
    internal bool Due(double now, bool signal) => signal || now >= nextAt;
    internal void Wake() { nextAt = 0; delay = 0; }
    internal void Working(double now) { delay = 0; nextAt = now + Busy; }
    /// <summary>Backs off an unanswered round trip, waking no later than its resend time.</summary>
    internal void Stalled(double now, double resendAt)
    {
        // Starting from zero, the delay goes 0.25, 0.5, 1, 2, 4, then stays at 5; Working resets
        // it to zero.
        delay = Math.Min(MaxStalled, Math.Max(Busy, delay * 2));
        // With now 10, delay 2 and resendAt 11, nextAt is 11; a resendAt already past gives 10, so
        // the gate is due at once.
        nextAt = Math.Min(now + delay, Math.Max(now, resendAt));
    }
}
