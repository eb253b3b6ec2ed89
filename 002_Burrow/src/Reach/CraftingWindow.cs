/*
 * Lets a craft's cost be gathered from nearby containers before the game crafts, and retries the
 * craft later if that gathering must wait.
 */
using HarmonyLib;

namespace Burrow.Reach;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
public static class CraftingWindow
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    public static bool Prefix(InventoryGui __instance, Player player, bool __runOriginal)
    {
        if (!__runOriginal)
            return true;
        var recipe = __instance.m_craftRecipe;
        return ReachPayment.PrepareCraft(__instance, player, () =>
        {
            // The retry is dropped if the window is gone, the player changed or another recipe was
            // selected; calling DoCrafting again runs this prefix again.
            if (__instance == null || player != Player.m_localPlayer ||
                __instance.m_craftRecipe != recipe)
                return;
            __instance.DoCrafting(player);
        });
    }
}
