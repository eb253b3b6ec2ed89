using System;

namespace Burrow.Core;

// Tells when a collection is due for pruning: once its count passes the mark.
// After a prune the mark becomes twice what was left, never below the floor.
public sealed class PruneMark
{
    readonly int floor;
    int mark;

    public PruneMark(int floor) { this.floor = floor; mark = floor; }

    public bool Due(int count) => count > mark;

    /// <summary>
    /// Example: with floor 100, 300 left sets the mark to 600, and 20 left sets it to 100.
    /// </summary>
    public void Pruned(int left) => mark = Math.Max(floor, left * 2);
}
