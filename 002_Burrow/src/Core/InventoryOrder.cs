using HarmonyLib;

namespace Burrow.Core;

// Empty slots are filled row by row from the top; the player's own inventory
// takes its first row last, unless another layout is in effect.
[HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
public static class InventoryOrder
{
    [HarmonyPrefix]
    public static bool Prefix(Inventory __instance, ref Vector2i __result)
    {
        var own = Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetInventory();
        // Returning true lets the game's own FindEmptySlot run.
        if (own && PackPanelLink.LaysOutInventory) return true;

        var height = __instance.GetHeight();
        for (var row = 0; row < height; row++)
        {
            // Example: with height 4, rows are tried in the order 1, 2, 3, 0. With height 0 no row
            // is tried.
            var y = own ? (row + 1) % height : row;
            for (var x = 0; x < __instance.GetWidth(); x++)
            {
                if (__instance.GetItemAt(x, y) != null) continue;
                __result = new Vector2i(x, y);
                return false;
            }
        }

        // No empty slot gives (-1, -1). Returning false skips the game's method.
        __result = ChestOps.NoSlot;
        return false;
    }
}
