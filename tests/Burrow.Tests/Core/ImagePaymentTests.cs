/*
 * Tests ImagePayment, which compares a before and an after image of slot-based items and applies
 * the difference to a live list. Items are matched by slot, with repeated slots told apart by
 * occurrence, and each change is SetCount, Add, Replace or Remove. Apply works through
 * caller-supplied accessors and a count setter. It checks that the live list still matches the
 * before image and returns the items it took out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Burrow;

namespace Burrow.Tests.Core;

public class ImagePaymentTests
{
    /// <summary>
    /// Mutable live item; Apply changes Count in place through the setter passed to it.
    /// </summary>
    sealed class Item { public int Slot; public byte Id; public int Count; }
    static ImageItem Image(int slot, byte id, int count) => new(slot, new[] { id }, count);
    static Item Live(ImageItem image) => new() { Slot = image.Slot, Id = image.Identity[0], Count = image.Count };
    /// <summary>
    /// Puts the slot above the low 20 bits and the occurrence in them; Key(3, 1) is 3·2^20 + 1 =
    /// 3145729.
    /// </summary>
    static long Key(int slot, int occurrence = 0) => ((long)slot << 20) + occurrence;

    // Slot 1 only moves, slot 0 changes count, slot 3 is new, slot 2 changes item, slot 4 goes.
    static readonly ImageItem[] Before = { Image(0, 1, 5), Image(1, 2, 2), Image(2, 3, 1), Image(4, 6, 1) };
    static readonly ImageItem[] After = { Image(1, 2, 2), Image(0, 1, 3), Image(3, 4, 1), Image(2, 5, 1) };

    /// <summary>
    /// Without afterItems, fresh live copies of After are used as the items to insert.
    /// </summary>
    static IReadOnlyList<Item> Pay(List<Item> live, IReadOnlyList<Item> afterItems = null) =>
        ImagePayment.Apply(live, Before, After, afterItems ?? After.Select(Live).ToArray(),
            i => i.Slot, i => new[] { i.Id }, i => i.Count, (i, count) => i.Count = count);

    [Fact]
    public void Changes_CompareBySlotNotPosition()
    {
        // Changes follow After's order, with AfterIndex pointing into After. Slot 1 moved position
        // but is unchanged, so it gives nothing; the removal of slot 4 has no after position,
        // hence -1 and count 0.
        var changes = ImagePayment.Changes(Before, After).Select(c => (c.Step, c.Key, c.Count, c.AfterIndex));
        Assert.Equal(new[] {
            (ImageStep.SetCount, Key(0), 3, 1),
            (ImageStep.Add, Key(3), 1, 2),
            (ImageStep.Replace, Key(2), 1, 3),
            (ImageStep.Remove, Key(4), 0, -1) }, changes);
    }

    [Fact]
    public void Changes_KeyRepeatedSlotsByOccurrence()
    {
        // Slot 3 appears twice before and once after, so its second occurrence is removed, keyed
        // Key(3, 1).
        var change = Assert.Single(ImagePayment.Changes(new[] { Image(3, 1, 1), Image(3, 2, 1) }, new[] { Image(3, 1, 1) }));
        Assert.Equal((ImageStep.Remove, 3145729L), (change.Step, change.Key));
    }

    [Fact]
    public void Apply_ChangesLiveListToAfterImageInAfterOrder()
    {
        var live = Before.Select(Live).ToList();
        // Slot 2 (item replaced) and slot 4 (removed) are the two live items expected back.
        var replacedAndRemoved = new[] { live[2], live[3] };
        var removed = Pay(live);
        Assert.Equal(replacedAndRemoved, removed);
        Assert.Equal(After.Select(i => (i.Slot, i.Identity[0], i.Count)), live.Select(i => (i.Slot, i.Id, i.Count)));
    }

    [Fact]
    public void Apply_RefusesStaleLiveListAndLeavesItUntouched()
    {
        var changed = Before.Select(Live).ToList();
        // Count 4 no longer matches the before image's 5, so Apply throws and no count is changed.
        changed[0].Count = 4;
        Assert.Throws<InvalidOperationException>(() => Pay(changed));
        Assert.Equal(new[] { 4, 2, 1, 1 }, changed.Select(i => i.Count));
        // An extra item in slot 3 clashes with the slot the after image adds.
        var occupied = Before.Select(Live).Append(new Item { Slot = 3, Id = 9, Count = 1 }).ToList();
        Assert.Throws<InvalidOperationException>(() => Pay(occupied));
        Assert.Equal(5, occupied.Count);
        // An empty after-item list cannot pair with the four after images and is an argument
        // error.
        Assert.Throws<ArgumentException>(() => Pay(Before.Select(Live).ToList(), Array.Empty<Item>()));
    }
}
