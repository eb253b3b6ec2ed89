using System;

namespace Burrow.Core;

public static class ChestOps
{
    /// <summary>No slot asked for: (-1, -1), as an inventory without an empty slot answers.</summary>
    public static readonly Vector2i NoSlot = new Vector2i(-1, -1);

    /// <summary>
    /// Set by the plug-in: true when another add-on routes this inventory's items itself. Null
    /// while the plug-in is not loaded.
    /// </summary>
    public static Func<Inventory, bool> NativeItemRouting;
}
