/*
 * A Harmony transpiler for Inventory.StackAll swaps every call to Humanoid.IsItemEquiped for
 * Stays, so that favourites also answer true where StackAll asks whether an item is equipped.
 * Stays takes the player first and then the item, which matches the stack layout of the instance
 * call it replaces.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Burrow.Stow;

namespace Burrow.Integration
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    public static class PlaceStacksFavourites
    {
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var hits = 0;
            foreach (var step in code)
                if (step.Calls(Equipped))
                {
                    // Changed to a static call. The receiver already on the stack becomes Stays'
                    // first argument.
                    step.opcode = OpCodes.Call;
                    step.operand = Kept;
                    hits++;
                }

            // Exactly one match is expected. Any other count is logged, and the instructions are
            // still returned with every match replaced.
            if (hits != 1)
                Plugin.Log.LogWarning("Place stacks: the game's equipped check was " +
                    (hits == 0 ? "not found" : "found " + hits + " times") +
                    "; favorites are not protected from Place stacks in this game version.");
            return code;
        }

        /// <summary>
        /// Equipped items stay for anyone. Favourite items and items in favourite slots stay only
        /// for the local player, and only when the item is in that player's own inventory.
        /// </summary>
        public static bool Stays(Humanoid player, ItemDrop.ItemData item)
        {
            if (player != null && player.IsItemEquiped(item)) return true;

            var local = Player.m_localPlayer;
            if (item == null || local == null || player != local ||
                !local.GetInventory().ContainsItem(item)) return false;
            return Favourites.IsFavouriteItem(item) || Favourites.IsFavouriteSlot(item.m_gridPos);
        }

        private static readonly MethodInfo Equipped = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsItemEquiped));
        private static readonly MethodInfo Kept = AccessTools.Method(typeof(PlaceStacksFavourites), nameof(Stays));
    }
}
