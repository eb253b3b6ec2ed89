/*
 * Captures an owner baseline, holding the source object by reference plus world, owner, revision,
 * native id and copies of the migration and identity bytes. Matches reports whether a later
 * observation equals it in every field, with null and empty byte arrays counted as equal.
 */
namespace Burrow.SharedTransfers;
using System;
using System.Collections.Generic;

/// <summary>Authoritative owner/revision baseline used to reclaim precommit durable evidence.</summary>
internal sealed class OwnerImportSnapshot<TId>
{
    private readonly object source;
    private readonly long world;
    private readonly long owner;
    private readonly ushort ownerRevision;
    private readonly TId nativeId;
    private readonly byte[] migration;
    private readonly byte[] identity;
    internal OwnerImportSnapshot(
        object source,
        long world,
        long owner,
        ushort ownerRevision,
        TId nativeId,
        byte[] migration,
        byte[] identity)
    {
        this.source = source;
        this.world = world;
        this.owner = owner;
        this.ownerRevision = ownerRevision;
        this.nativeId = nativeId;
        // The arrays are copied, so later changes to the caller's arrays cannot alter the
        // baseline. Null is stored as empty.
        this.migration = Copy(migration);
        this.identity = Copy(identity);
    }
    internal bool Matches(
        object source,
        long world,
        long owner,
        ushort ownerRevision,
        TId nativeId,
        byte[] migration,
        byte[] identity)
    {
        // Source is compared by reference, so an equal but distinct object does not match.
        return ReferenceEquals(this.source, source) && this.world == world && this.owner == owner &&
            this.ownerRevision == ownerRevision && EqualityComparer<TId>.Default.Equals(this.nativeId, nativeId) &&
            Same(this.migration, migration) && Same(this.identity, identity);
    }
    private static byte[] Copy(byte[] bytes)
    {
        return bytes == null || bytes.Length == 0 ? Array.Empty<byte>() : (byte[])bytes.Clone();
    }
    private static bool Same(byte[] before, byte[] current)
    {
        // The stored array is never null after construction, so a null observation matches only an
        // empty baseline.
        if (current == null) return before.Length == 0;
        int length = current.Length;
        if (before.Length != length) return false;
        for (int index = 0; index < length; index++)
        {
            if (before[index] != current[index]) return false;
        }
        return true;
    }
}
