/*
 * Diffs two images of item stacks and replays the difference onto a live list of items. Stacks are
 * matched by a key built from their slot and how often that slot has already appeared, so two
 * stacks sharing a slot stay distinct. Changes turns the images into Add, Replace, SetCount and
 * Remove steps. Apply checks every step against the live list before changing anything, then
 * mutates it, returns the displaced items and restores the after order when it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZalraRia.Burrow
{
public readonly struct ImageItem
{
    public readonly int Slot;
    public readonly byte[] Identity;
    public readonly int Count;
    public ImageItem(int slot, byte[] identity, int count)
    {
        Slot = slot;
        // Identity is compared byte for byte, so null is refused here.
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        Count = count;
    }
}

public readonly struct ImageChange
{
    public readonly ImageStep Step;
    /// <summary>
    /// Key comes from Keys. AfterIndex points into the after image and is -1 for Remove.
    /// </summary>
    public readonly long Key;
    public readonly int Count;
    public readonly int AfterIndex;
    public ImageChange(ImageStep step, long key, int count, int afterIndex)
    {
        Step = step;
        Key = key;
        Count = count;
        AfterIndex = afterIndex;
    }
}

public static class ImagePayment
{
    public static IReadOnlyList<ImageChange> Changes(IReadOnlyList<ImageItem> before, IReadOnlyList<ImageItem> after)
    {
        var oldByKey = ByKey(before, e => e.Slot);
        var afterKeys = Keys(after, e => e.Slot);
        var changes = new List<ImageChange>();
        for (var index = 0; index < after.Count; index++)
        {
            var item = after[index];
            // A key missing from before is an Add, different identity bytes a Replace, and a new
            // count a SetCount; an unchanged stack yields no step. For example, before slot 2 A×5
            // and after slot 2 A×3 plus slot 4 B×1 give SetCount to 3 and an Add.
            if (!oldByKey.TryGetValue(afterKeys[index], out var old)) changes.Add(new ImageChange(
                ImageStep.Add, afterKeys[index], item.Count, index));
            else if (!old.Identity.AsSpan().SequenceEqual(item.Identity)) changes.Add(new ImageChange(
                ImageStep.Replace, afterKeys[index], item.Count, index));
            else if (old.Count != item.Count) changes.Add(new ImageChange(
                ImageStep.SetCount, afterKeys[index], item.Count, index));
        }
        // Before keys that are absent from the after image become Remove steps with count 0.
        var retained = new HashSet<long>(afterKeys);
        foreach (var item in oldByKey)
            if (!retained.Contains(item.Key)) changes.Add(new ImageChange(ImageStep.Remove, item.Key, 0, -1));
        return changes;
    }

    public static IReadOnlyList<T> Apply<T>(List<T> live, IReadOnlyList<ImageItem> before,
        IReadOnlyList<ImageItem> after, IReadOnlyList<T> afterItems, Func<T, int> slotOf,
        Func<T, byte[]> identityOf, Func<T, int> countOf, Action<T, int> setCount) where T : class
    {
        // afterItems must align with after by index, since AfterIndex selects the object to
        // insert.
        if (afterItems.Count != after.Count) throw new ArgumentException("After items do not match the after image.");
        var changes = Changes(before, after);
        var old = ByKey(before, e => e.Slot);
        var liveByKey = ByKey(live, slotOf);
        // Validation runs in full before any change, so a throw leaves live untouched. An Add
        // needs its key unused; every other step needs a live stack with the before count and
        // identity.
        foreach (var change in changes)
        {
            var found = liveByKey.TryGetValue(change.Key, out var item);
            if (change.Step == ImageStep.Add) { if (found) throw new InvalidOperationException("Payment slot is no longer empty."); continue; }
            var expected = old[change.Key];
            if (!found || countOf(item) != expected.Count ||
                !identityOf(item).AsSpan().SequenceEqual(expected.Identity))
                throw new InvalidOperationException("Payment stack changed since the reservation.");
        }
        var removed = new List<T>();
        foreach (var change in changes)
        {
            switch (change.Step)
            {
            case ImageStep.SetCount:
                setCount(liveByKey[change.Key], change.Count);
                break;
            case ImageStep.Remove:
                var removedItem = liveByKey[change.Key];
                // Positions are found by reference, because earlier removals shift the indexes.
                live.RemoveAt(IndexOf(live, removedItem));
                removed.Add(removedItem);
                break;
            case ImageStep.Replace:
                var replaced = liveByKey[change.Key];
                live[IndexOf(live, replaced)] = afterItems[change.AfterIndex];
                removed.Add(replaced);
                break;
            case ImageStep.Add:
                live.Add(afterItems[change.AfterIndex]);
                break;
            }
        }
        // Reorders only when live has as many stacks as the after image, in a different key order,
        // and every desired key is present. Keys are recomputed from the current positions.
        var currentKeys = Keys(live, slotOf);
        var desired = Keys(after, e => e.Slot);
        if (live.Count == after.Count && !currentKeys.AsSpan().SequenceEqual(desired))
        {
            var byKey = new Dictionary<long, T>();
            for (var index = 0; index < live.Count; index++) byKey[currentKeys[index]] = live[index];
            if (desired.All(byKey.ContainsKey))
            {
                var ordered = desired.Select(k => byKey[k]).ToArray();
                live.Clear();
                live.AddRange(ordered);
            }
        }
        // Holds the removed and replaced objects, in change order.
        return removed;
    }
    private static int IndexOf<T>(List<T> list, T item) where T : class
    {
        for (var index = 0; index < list.Count; index++) if (ReferenceEquals(list[index], item)) return index;
        throw new InvalidOperationException("Live item missing.");
    }

    private static long[] Keys<T>(IReadOnlyList<T> items, Func<T, int> slotOf)
    {
        var counts = new Dictionary<int, int>();
        var keys = new long[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            var slot = slotOf(items[index]);
            counts.TryGetValue(slot, out var occurrence);
            counts[slot] = occurrence + 1;
            // Slots 3, 3, 5 give keys 3145728, 3145729 and 5242880. Keys stay distinct while a
            // slot repeats fewer than 1048576 times.
            keys[index] = ((long)slot << 20) + occurrence;
        }
        return keys;
    }

    private static Dictionary<long, T> ByKey<T>(IReadOnlyList<T> items, Func<T, int> slotOf)
    {
        var keys = Keys(items, slotOf);
        var result = new Dictionary<long, T>();
        for (var index = 0; index < items.Count; index++) result[keys[index]] = items[index];
        return result;
    }
}
}
