using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using Burrow.Core;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace Burrow.SharedTransfers;

static class TransferWire
{
    internal static readonly Version Version = new(1, 0);
    internal const string Operation = "cyribex.burrow.transfer", Command = "cyribex.burrow.transfer.owner";
    internal const int Maximum = 16384;
    internal static string Hash(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));
    internal static byte[] Encode(TransferRequest value) => Write(w => Request(w, value));
    internal static TransferRequest Decode(byte[] bytes) => Read(bytes, Request);
    internal static byte[] Encode(TransferReceipt value) => Write(w =>
    { w.Write(1); Text(w, value.Root); Text(w, value.Actor); w.Write(value.World); Text(w, value.Chest); Text(w, value.Kind); w.Write((int)value.Disposition); Text(w, value.Reason ?? "", true); Blob(w, value.Payload ?? Array.Empty<byte>()); });
    internal static TransferReceipt Receipt(byte[] bytes) => Read(bytes, r =>
    {
        if (r.ReadInt32() != 1) throw new InvalidDataException("Transfer receipt version.");
        TransferReceipt value = new() { Root = Text(r), Actor = Text(r), World = r.ReadInt64(), Chest = Text(r), Kind = Text(r), Disposition = (TransferDisposition)r.ReadInt32(), Reason = Text(r, true), Payload = Blob(r) };
        // Disposition is accepted only in the range 0 to 2; any other integer cast from the wire
        // is rejected.
        if (value.World == 0 || (int)value.Disposition < 0 || (int)value.Disposition > 2) throw new InvalidDataException("Transfer receipt identity.");
        return value;
    });
    /// <summary>
    /// The request is nested as a length-prefixed blob, so it goes through the same version, scope
    /// and trailing-data checks.
    /// </summary>
    internal static byte[] Encode(OwnerCommand value) => Write(w => { Text(w, value.SenderPeer); Blob(w, Encode(value.Request)); });
    internal static OwnerCommand CommandValue(byte[] bytes) => Read(bytes, r => new OwnerCommand { SenderPeer = Text(r), Request = Decode(Blob(r)) });
    static void Request(BinaryWriter w, TransferRequest value)
    { w.Write(1); Text(w, value.Root); Text(w, value.Actor); w.Write(value.World); Text(w, value.Session); Text(w, value.Chest); Text(w, value.Kind); Blob(w, value.Body); Blob(w, value.Expected); }
    static TransferRequest Request(BinaryReader r)
    {
        if (r.ReadInt32() != 1) throw new InvalidDataException("Transfer request version.");
        TransferRequest value = new() { Root = Text(r), Actor = Text(r), World = r.ReadInt64(), Session = Text(r), Chest = Text(r), Kind = Text(r), Body = Blob(r), Expected = Blob(r) };
        // Expected must be exactly 32 bytes, the length of a SHA-256 digest, and Kind must be one
        // of the five listed names.
        if (value.World == 0 || value.Expected.Length != 32 || !new[] { "Burrow_Take", "Burrow_Put", "Burrow_Move", "Burrow_TakeAll", "Burrow_StackAll" }.Contains(value.Kind)) throw new InvalidDataException("Transfer request scope.");
        return value;
    }
    static byte[] Write(Action<BinaryWriter> action)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true)) action(writer);
        // Size is checked after writing, so an encoder can build a packet up to Maximum and throw
        // only when finished.
        if (stream.Length > Maximum) throw new InvalidDataException("Transfer packet exceeds bound.");
        return stream.ToArray();
    }
    static T Read<T>(byte[] bytes, Func<BinaryReader, T> read)
    {
        // Input over Maximum is rejected before reading, so no stream or reader is built for an
        // oversized packet.
        if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Transfer packet exceeds bound.");
        using MemoryStream stream = new(bytes, false);
        using BinaryReader reader = new(stream, Encoding.UTF8);
        T value = read(reader);
        // Every reader must consume the whole buffer; a packet with extra bytes after a valid
        // value is refused rather than silently trimmed.
        if (stream.Position != stream.Length) throw new InvalidDataException("Transfer packet trailing data.");
        return value;
    }
    static void Text(BinaryWriter writer, string value, bool empty = false) { Validate(value, empty); writer.Write(value); }
    static string Text(BinaryReader reader, bool empty = false) { string value = reader.ReadString(); Validate(value, empty); return value; }
    /// <summary>
    /// Text is limited to 128 chars with no NUL, CR or LF; blank text passes only where the caller
    /// allows empty.
    /// </summary>
    static void Validate(string value, bool empty)
    { if (value == null || (!empty && string.IsNullOrWhiteSpace(value)) || value.Length > 128 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new InvalidDataException("Transfer text identity."); }
    static void Blob(BinaryWriter writer, byte[] bytes)
    { if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Transfer body bound."); writer.Write(bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// The length is checked against the bytes left in the stream, so a forged length can never
    /// make ReadBytes allocate more than the packet holds.
    /// </summary>
    static byte[] Blob(BinaryReader reader)
    { int length = reader.ReadInt32(); if (length < 0 || length > Maximum || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Transfer body bound."); return reader.ReadBytes(length); }
}

sealed class TransferCodec : IOperationCodec<TransferRequest, TransferReceipt>
{
    public byte[] EncodeRequest(TransferRequest request) => TransferWire.Encode(request);
    public TransferRequest DecodeRequest(byte[] bytes) => TransferWire.Decode(bytes);
    public byte[] EncodeReply(TransferReceipt receipt) => TransferWire.Encode(receipt);
    public TransferReceipt DecodeReply(byte[] bytes) => TransferWire.Receipt(bytes);
}

sealed class OwnerTransferCodec : IOperationCodec<OwnerCommand, TransferReceipt>
{
    public byte[] EncodeRequest(OwnerCommand request) => TransferWire.Encode(request);
    public OwnerCommand DecodeRequest(byte[] bytes) => TransferWire.CommandValue(bytes);
    public byte[] EncodeReply(TransferReceipt receipt) => TransferWire.Encode(receipt);
    public TransferReceipt DecodeReply(byte[] bytes) => TransferWire.Receipt(bytes);
}

sealed class TransferRetry
{
    internal const int MaxAttempts = 8;
    internal const double FirstDelay = 1, MaxDelay = 30;

    int failures;
    double retryAt;

    internal bool Exhausted => failures >= MaxAttempts;
    internal bool Due(double now) => !Exhausted && now >= retryAt;
    internal bool Failed(double now)
    {
        // Further failures after exhaustion change nothing and report false, so only the failure
        // that exhausts returns true.
        if (Exhausted) return false;
        failures++;
        // Delay doubles per failure from FirstDelay, capped at MaxDelay: 1, 2, 4, 8, 16, then 30
        // for failures six to eight.
        retryAt = now + Math.Min(MaxDelay, FirstDelay * Math.Pow(2, failures - 1));
        return Exhausted;
    }
    /// <summary>
    /// Rearm clears the count and makes the retry due at once; Reset makes it due at any time.
    /// </summary>
    internal void Rearm(double now) { failures = 0; retryAt = now; }
    internal void Reset() { failures = 0; retryAt = 0; }
}
