/*
 * Defines immutable, validated snapshots of storage sources and their stacks, a key that names one
 * stack within one source, and an allocation of units taken from such a stack. Every identity
 * string passes through IdentityText.Validate, so bad ids fail at construction. SourceSnapshot
 * copies its stacks and rejects duplicate stack ids, so a StackKey (source id plus stack id) names
 * exactly one stack, and Allocation copies its fields from a source and stack snapshot when it is
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Burrow
{
    internal static class IdentityText
    {
        /// <summary>
        /// Accepts only non-blank text of at most 128 characters with no NUL, carriage return or
        /// line feed; anything else, null included, throws ArgumentException.
        /// </summary>
        internal static void Validate(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
                throw new ArgumentException("Invalid storage identity.");
        }
    }
    public sealed class ItemStackSnapshot
    {
        public string Id { get; }
        public string ItemId { get; }
        public int Units { get; }
        public string Revision { get; }
        public int Slot { get; }
        public ItemStackSnapshot(string id, string item, int units, string revision, int slot)
        {
            IdentityText.Validate(id); IdentityText.Validate(item); IdentityText.Validate(revision);
            // Zero units is allowed, so an empty stack can still be snapshotted; only negative
            // counts or slots are rejected.
            if (units < 0 || slot < 0) throw new ArgumentException("Invalid native stack count or slot.");
            Id = id; ItemId = item; Units = units; Revision = revision; Slot = slot;
        }
    }
    public sealed class SourceSnapshot
    {
        public string Id { get; }
        public string Owner { get; }
        public bool IsPlayer { get; }
        public double Distance { get; }
        public bool Eligible { get; }
        public IReadOnlyList<ItemStackSnapshot> Stacks { get; }
        public SourceSnapshot(string id, string owner, bool player, double distance, bool eligible, IReadOnlyList<ItemStackSnapshot> stacks)
        {
            IdentityText.Validate(id); IdentityText.Validate(owner);
            // Distance must be finite and non-negative, and a null stack list is rejected before
            // it is copied.
            if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0 || stacks == null) throw new ArgumentException("Invalid storage snapshot.");
            // Copying to an array keeps later changes to the caller's list out of this snapshot,
            // and the duplicate check below runs over exactly what is stored.
            ItemStackSnapshot[] copied = stacks.ToArray();
            if (copied.Any(s => s == null) || copied.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != copied.Length)
                throw new ArgumentException("Ambiguous stack identity.");
            Id = id; Owner = owner; IsPlayer = player; Distance = distance; Eligible = eligible; Stacks = Array.AsReadOnly(copied);
        }
        /// <summary>
        /// Compares every field except Id, pairing stacks by ordinal stack id so list order does
        /// not matter: stacks listed b then a equal stacks listed a then b when their fields match.
        /// Distance uses exact double equality.
        /// </summary>
        internal bool Same(SourceSnapshot other)
        {
            return Owner == other.Owner && IsPlayer == other.IsPlayer && Distance == other.Distance && Eligible == other.Eligible && Stacks.Count == other.Stacks.Count
                && Stacks.OrderBy(s => s.Id, StringComparer.Ordinal).Zip(other.Stacks.OrderBy(s => s.Id, StringComparer.Ordinal), (a, b) => a.Id == b.Id && a.ItemId == b.ItemId && a.Units == b.Units && a.Revision == b.Revision && a.Slot == b.Slot).All(s => s);
        }
    }
    public readonly struct StackKey : IEquatable<StackKey>
    {
        public string SourceId { get; }
        public string StackId { get; }
        public StackKey(string source, string stack) { IdentityText.Validate(source); IdentityText.Validate(stack); SourceId = source; StackId = stack; }
        public bool Equals(StackKey other) { return SourceId == other.SourceId && StackId == other.StackId; }
        public override bool Equals(object other) { return other is StackKey key && Equals(key); }
        /// <summary>
        /// Mixes both id hashes with the multiplier 397 inside unchecked, so overflow wraps instead
        /// of throwing.
        /// </summary>
        public override int GetHashCode() { return unchecked(SourceId.GetHashCode() * 397 ^ StackId.GetHashCode()); }
    }
    public sealed class Allocation
    {
        public string SourceId { get; }
        public string Owner { get; }
        public string StackId { get; }
        public string ItemId { get; }
        public string Revision { get; }
        public int Units { get; }
        public StackKey Key { get { return new StackKey(SourceId, StackId); } }
        /// <summary>
        /// Units is stored as given and is not compared with the stack's own units here.
        /// </summary>
        internal Allocation(SourceSnapshot source, ItemStackSnapshot stack, int units) { SourceId = source.Id; Owner = source.Owner; StackId = stack.Id; ItemId = stack.ItemId; Revision = stack.Revision; Units = units; }
    }
}
