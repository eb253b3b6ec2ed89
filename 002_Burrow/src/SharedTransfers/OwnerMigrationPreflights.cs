/*
 * Keeps, for each source key, a stack of scoped migration evidence. Enter pushes a Lease over any
 * lease already held for that key and returns it. Disposing the lease pops it, restores the one
 * beneath, and must be done innermost first. TryUse consults only the top lease for a source and
 * returns a copy of its migration bytes only when fingerprint, chest instance, baseline and all
 * three images match exactly.
 */
namespace Burrow.SharedTransfers;
using System;
using System.Collections.Generic;

/// <summary>
/// Scoped migration evidence attached to one identity visit.
/// Reconciliation may reuse it only for the same source, delivery fingerprint, chest instance,
/// owner baseline, and identical metadata, before and after images.
/// </summary>
internal sealed class OwnerMigrationPreflights<TId>
{
    /// <summary>
    /// A lease is one stack frame, linked to the lease it covers through previous.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private readonly OwnerMigrationPreflights<TId> owner;
        private readonly Lease previous;
        private readonly string source;
        private bool disposed;
        internal readonly string Fingerprint;
        internal readonly object Chest;
        internal readonly OwnerImportSnapshot<TId> Baseline;
        internal readonly byte[] Metadata;
        internal readonly byte[] Before;
        internal readonly byte[] After;
        internal readonly byte[] Migration;
        internal Lease(
            OwnerMigrationPreflights<TId> owner,
            Lease previous,
            string source,
            string fingerprint,
            object chest,
            OwnerImportSnapshot<TId> baseline,
            byte[] metadata,
            byte[] before,
            byte[] after,
            byte[] migration)
        {
            this.owner = owner;
            this.previous = previous;
            this.source = source;
            Fingerprint = fingerprint;
            Chest = chest;
            Baseline = baseline;
            // Cloning keeps caller changes out of the stored evidence; all four arrays must be
            // non-null, or Clone throws.
            Metadata = (byte[])metadata.Clone();
            Before = (byte[])before.Clone();
            After = (byte[])after.Clone();
            Migration = (byte[])migration.Clone();
        }
        public void Dispose()
        {
            if (disposed) return;
            // Disposing out of order throws and leaves the stack unchanged. A second Dispose after
            // success does nothing.
            if (!owner.active.TryGetValue(source, out Lease current) || !ReferenceEquals(current, this))
            {
                throw new InvalidOperationException("Migration preflight scopes must close in order.");
            }
            // Restoring previous re-exposes the outer scope's evidence to TryUse, and removing the
            // key leaves no lease for that source.
            if (previous == null) owner.active.Remove(source);
            else owner.active[source] = previous;
            disposed = true;
        }
    }
    /// <summary>
    /// Maps each source key to its innermost open lease, with keys compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Lease> active = new Dictionary<string, Lease>(StringComparer.Ordinal);
    internal IDisposable Enter(
        string source,
        string fingerprint,
        object chest,
        OwnerImportSnapshot<TId> baseline,
        byte[] metadata,
        byte[] before,
        byte[] after,
        byte[] migration)
    {
        // previous is null when no scope is open for this source.
        active.TryGetValue(source, out Lease previous);
        Lease lease = new Lease(this, previous, source, fingerprint, chest, baseline, metadata, before, after, migration);
        active[source] = lease;
        return lease;
    }
    internal bool TryUse(
        string source,
        string fingerprint,
        object chest,
        object zdo,
        long world,
        long owner,
        ushort ownerRevision,
        TId nativeId,
        byte[] baselineMigration,
        byte[] identity,
        byte[] metadata,
        byte[] before,
        byte[] after,
        out byte[] migration)
    {
        migration = Array.Empty<byte>();
        // The zdo argument is matched against the baseline's source by reference, and chest must
        // be the same instance as well.
        if (!active.TryGetValue(source, out Lease value) || value.Fingerprint != fingerprint || !ReferenceEquals(value.Chest, chest) ||
            !value.Baseline.Matches(zdo, world, owner, ownerRevision, nativeId, baselineMigration, identity) ||
            !Same(value.Metadata, metadata) || !Same(value.Before, before) || !Same(value.After, after))
        {
            return false;
        }
        // A copy is returned, so the caller cannot alter the lease's migration bytes.
        migration = (byte[])value.Migration.Clone();
        return true;
    }
    private static bool Same(byte[] left, byte[] right)
    {
        // Unlike the snapshot's comparison, this one treats null as an error rather than as empty.
        if (left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
        return true;
    }
}
