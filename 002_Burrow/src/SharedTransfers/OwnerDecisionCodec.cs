/*
 * Encodes and decodes owner-reconciliation records: a metadata record that pairs a transfer
 * request with its matching receipt, and a migration bundle of metadata, before and after entries
 * that is Deflate-compressed behind a small header and followed by a SHA-256 digest. Every encoder
 * goes through Write, which caps the total size, and every decoder goes through Read, which caps
 * input, rejects trailing bytes and reports truncation as InvalidDataException. Each blob is a
 * 32-bit length followed by that many bytes. Migration and ReadMigration both decode every entry's
 * metadata and require distinct Source values.
 */
namespace Burrow.SharedTransfers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Versioned owner-reconciliation value codecs.</summary>
internal static class OwnerDecisionCodec
{
    /// <summary>
    /// Caps the finished bundle, including the 8-byte header and the 32-byte digest.
    /// </summary>
    internal const int MaximumMigration = 64 * 1024;
    /// <summary>
    /// Caps the inflated payload, each before or after image, and the write position of any blob.
    /// </summary>
    internal const int MaximumDecoded = 8 << 20;
    internal const int MaximumEntries = 4096;
    internal sealed class Entry
    {
        internal byte[] Metadata;
        internal byte[] Before;
        internal byte[] After;
    }
    internal sealed class MetadataValue
    {
        internal TransferRequest Request;
        internal TransferReceipt Receipt;
    }
    /// <summary>
    /// Compares the identity fields, and Body and Expected byte for byte; Session is not compared.
    /// </summary>
    internal static bool SameRequest(TransferRequest a, TransferRequest b)
    {
        return a.Root == b.Root && a.Actor == b.Actor && a.World == b.World &&
            a.Chest == b.Chest && a.Kind == b.Kind &&
            a.Body.AsSpan().SequenceEqual(b.Body) && a.Expected.AsSpan().SequenceEqual(b.Expected);
    }
    /// <summary>
    /// World is formatted with the invariant culture, so the same request yields the same key under
    /// any locale.
    /// </summary>
    internal static string Source(TransferRequest request)
    {
        return "shared:" + TransferWire.Hash(
            request.World.ToString(CultureInfo.InvariantCulture) + "\n" + request.Actor + "\n" + request.Root);
    }
    // The whole owner-visible request, excluding only the per-delivery session.
    internal static string Fingerprint(TransferRequest request)
    {
        // Session is overwritten on the round-tripped value rather than on the argument, so two
        // deliveries of one request hash alike.
        TransferRequest stable = TransferWire.Decode(TransferWire.Encode(request));
        stable.Session = "durable";
        return TransferWire.Hash(TransferWire.Encode(stable));
    }
    internal static byte[] Metadata(TransferRequest request, TransferReceipt receipt)
    {
        // ReadMetadata repeats this check, so a stored record can never hold a Recovery receipt or
        // a receipt for another request.
        if (!receipt.Matches(request) || receipt.Disposition == TransferDisposition.Recovery)
        {
            throw new InvalidDataException("Mismatched owner receipt.");
        }
        // Layout: int32 version 1, then the request blob, then the receipt blob, all within 16
        // KiB.
        return Write(16 * 1024, writer =>
        {
            writer.Write(1);
            Blob(writer, TransferWire.Encode(request));
            Blob(writer, TransferWire.Encode(receipt));
        });
    }
    internal static MetadataValue ReadMetadata(byte[] bytes)
    {
        return Read(bytes, 16 * 1024, reader =>
        {
            if (reader.ReadInt32() != 1) throw new InvalidDataException("Owner metadata version.");
            MetadataValue value = new MetadataValue
            {
                Request = TransferWire.Decode(Blob(reader, TransferWire.Maximum)),
                Receipt = TransferWire.Receipt(Blob(reader, TransferWire.Maximum))
            };
            if (!value.Receipt.Matches(value.Request) || value.Receipt.Disposition == TransferDisposition.Recovery)
            {
                throw new InvalidDataException("Mismatched owner receipt.");
            }
            return value;
        });
    }
    internal static byte[] Migration(IEnumerable<Entry> entries)
    {
        var list = entries.ToList();
        if (list.Count > MaximumEntries) throw new InvalidDataException("Owner migration capacity.");
        // ReadMetadata also validates each entry, so malformed metadata throws here before
        // anything is written.
        if (list.Select(e => Source(ReadMetadata(e.Metadata).Request)).Distinct(StringComparer.Ordinal).Count() != list.Count)
        {
            throw new InvalidDataException("Duplicate owner migration identity.");
        }
        // Inner payload: int32 version 1, int32 entry count, then three blobs per entry.
        byte[] raw = Write(MaximumDecoded, writer =>
        {
            writer.Write(1); writer.Write(list.Count);
            foreach (Entry entry in list) { Blob(writer, entry.Metadata); Blob(writer, entry.Before); Blob(writer, entry.After); }
        });
        using MemoryStream stream = new MemoryStream();
        // Outer header, left uncompressed: version 2 and the raw length that the reader demands
        // the inflated output match exactly.
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(2); writer.Write(raw.Length);
        }
        // Deflate must be disposed before hashing, because only then is its final block flushed
        // into the stream.
        using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Optimal, true))
        {
            deflate.Write(raw, 0, raw.Length);
        }
        using (SHA256 checksum = SHA256.Create())
        {
            // The digest covers header and compressed bytes, so the result is 8 header bytes, N
            // compressed bytes and 32 digest bytes.
            byte[] digest = checksum.ComputeHash(stream.ToArray());
            stream.Write(digest, 0, digest.Length);
        }
        // Only the compressed size is bounded here, so a payload of several megabytes still passes
        // if it deflates under 64 KiB.
        if (stream.Length > MaximumMigration) throw new InvalidDataException("Compressed owner migration bound.");
        return stream.ToArray();
    }
    internal static List<Entry> ReadMigration(byte[] bytes)
    {
        // 40 bytes is the smallest bundle: an 8-byte header plus the 32-byte digest. The checksum
        // is verified before any parsing.
        if (bytes == null || bytes.Length < 8 + 32 || bytes.Length > MaximumMigration) throw new InvalidDataException("Owner migration bound.");
        using (SHA256 checksum = SHA256.Create())
        {
            if (!checksum.ComputeHash(bytes.Take(bytes.Length - 32).ToArray()).SequenceEqual(bytes.Skip(bytes.Length - 32)))
            {
                throw new InvalidDataException("Owner migration checksum.");
            }
        }
        byte[] payload;
        using (MemoryStream compressed = new MemoryStream(bytes, false))
        using (BinaryReader header = new BinaryReader(compressed, Encoding.UTF8))
        {
            int version = header.ReadInt32();
            // A version-1 bundle is the inner payload itself followed by the digest; its leading
            // int32 1 serves as both the outer and the inner version.
            if (version == 1) payload = bytes.Take(bytes.Length - 32).ToArray();
            else if (version == 2)
            {
                int declared = header.ReadInt32();
                // At least 8 because the inner payload always holds a version and a count.
                if (declared < 8 || declared > MaximumDecoded) throw new InvalidDataException("Decoded owner migration bound.");
                // The compressed frame runs from offset 8 up to the digest, which is the length
                // minus 40 bytes.
                using (MemoryStream frame = new MemoryStream(bytes, 8, bytes.Length - 40, false))
                using (DeflateStream inflater = new DeflateStream(frame, CompressionMode.Decompress))
                using (MemoryStream decoded = new MemoryStream())
                {
                    byte[] buffer = new byte[8192]; int read;
                    // Each read asks for at most one byte beyond what is still declared. With
                    // declared 100 and 100 bytes already decoded, it asks for 1 byte, and any byte
                    // returned trips the overrun check.
                    while ((read = inflater.Read(buffer, 0, Math.Min(buffer.Length, declared - (int)decoded.Length + 1))) > 0)
                    {
                        if (decoded.Length + read > declared) throw new InvalidDataException("Decoded owner migration exceeds declared bound.");
                        decoded.Write(buffer, 0, read);
                    }
                    // Output shorter than declared is rejected as well.
                    if (decoded.Length != declared) throw new InvalidDataException("Decoded owner migration length.");
                    payload = decoded.ToArray();
                }
            }
            else throw new InvalidDataException("Owner migration version.");
        }
        List<Entry> entries = Read(payload, MaximumDecoded, reader =>
        {
            if (reader.ReadInt32() != 1) throw new InvalidDataException("Owner migration version.");
            int count = reader.ReadInt32();
            if (count < 0 || count > MaximumEntries) throw new InvalidDataException("Owner migration count.");
            List<Entry> value = new List<Entry>();
            for (int i = 0; i < count; i++)
            {
                // The 16 KiB metadata cap matches the bound Metadata writes with.
                value.Add(new Entry { Metadata = Blob(reader, 16 * 1024), Before = Blob(reader, MaximumDecoded), After = Blob(reader, MaximumDecoded) });
            }
            return value;
        });
        // Repeated on read, so a bundle built elsewhere is held to the same unique-identity rule.
        if (entries.Select(e => Source(ReadMetadata(e.Metadata).Request)).Distinct(StringComparer.Ordinal).Count() != entries.Count)
        {
            throw new InvalidDataException("Duplicate owner migration identity.");
        }
        return entries;
    }
    private static byte[] Write(int bound, Action<BinaryWriter> write)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // The writer is disposed before the length check so that buffered output reaches the
            // stream.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                write(writer);
            }
            if (stream.Length > bound) throw new InvalidDataException("Owner decision exceeds bound.");
            return stream.ToArray();
        }
    }
    private static T Read<T>(byte[] bytes, int bound, Func<BinaryReader, T> read)
    {
        if (bytes == null || bytes.Length > bound) throw new InvalidDataException("Owner decision exceeds bound.");
        try
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                T value = read(reader);
                // Trailing data means the record is not exactly what the callback parsed, so it is
                // rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Owner decision trailing bytes.");
                return value;
            }
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Truncated owner decision.", exception);
        }
    }
    private static void Blob(BinaryWriter writer, byte[] bytes)
    {
        // The position test uses MaximumDecoded whatever bound the enclosing Write uses; that
        // bound is checked only after writing.
        if (bytes == null || bytes.Length > MaximumDecoded || writer.BaseStream.Position + 4 + bytes.Length > MaximumDecoded)
        {
            throw new InvalidDataException("Owner image exceeds bound.");
        }
        writer.Write(bytes.Length); writer.Write(bytes);
    }
    private static byte[] Blob(BinaryReader reader, int bound)
    {
        int length = reader.ReadInt32();
        // Checking against the remaining bytes keeps a forged length from causing a large
        // allocation or a short ReadBytes result.
        if (length < 0 || length > bound || length > reader.BaseStream.Length - reader.BaseStream.Position)
        {
            throw new InvalidDataException("Owner image exceeds bound.");
        }
        return reader.ReadBytes(length);
    }
}
