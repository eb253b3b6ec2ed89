/*
 * A Harmony patch on InventoryGui.Show auto-sorts the opened container. It sorts the player's
 * inventory only when the GUI was not already visible. While the stow row has stepped aside, it
 * reports that instead and sorts nothing.
 */
using Burrow.Integration;
using HarmonyLib;

namespace Burrow.Stow
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class AutoSortPatch
    {
        [HarmonyPrefix]
        public static void Prefix(InventoryGui __instance, out bool __state)
        {
            __state = InventoryGui.IsVisible();
        }

        [HarmonyPostfix]
        public static void Postfix(Container container, bool __state)
        {
            if (!StowSettings.Enabled.Value || Player.m_localPlayer == null) return;

            if (StowRowYield.SteppedAside)
            {
                if (StowSettings.AutoSortContainers.Value || StowSettings.AutoSortInventory.Value)
                    StowRowYield.Report();
                return;
            }

            // The container is sorted even when the GUI was already open.
            if (container != null && StowSettings.AutoSortContainers.Value)
                Sorting.SortContainer(container, true);
            if (!__state && StowSettings.AutoSortInventory.Value)
                Sorting.SortPlayer(Player.m_localPlayer, true);
        }
    }
}
