using System.Runtime.CompilerServices;

namespace Burrow.Reach;

/// <summary>Feeding a station from what a character carries.</summary>
public static class StationFeed
{
    /// <summary>
    /// True while the user still holds the item. NativeInventoryGuards.Feeding makes it false
    /// while the user's inventory is held.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Wanted(Humanoid user, ItemDrop.ItemData item) =>
        user != null && item != null && user.GetInventory().ContainsItem(item);
}
