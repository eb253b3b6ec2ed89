namespace Burrow.Shared
{
    public static class SharedState
    {
        /// <summary>
        /// True while the local player has the chest open and another peer owns it: the chest is
        /// shared, and what the player changes in it goes to that owner as a transfer.
        /// </summary>
        public static bool IsViewing(Container container)
        {
            return container && InventoryGui.instance && InventoryGui.instance.m_currentContainer == container &&
                   container.m_nview && container.m_nview.IsValid() && !container.m_nview.IsOwner();
        }

        /// <summary>
        /// The inventory window's writes on a chest another peer owns go to that owner through
        /// ChestWriter. The hold guards pass shared viewing on to these handlers.
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        internal static class SharedWrites
        {
            private static Container Viewed => InventoryGui.instance && IsViewing(InventoryGui.instance.m_currentContainer)
                ? InventoryGui.instance.m_currentContainer : null;

            // A drag out of the chest is a take, into it a put, and within it a move.
            [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)), HarmonyLib.HarmonyPrefix]
            private static bool Drop(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
                Vector2i pos, ref bool __result, bool __runOriginal)
            {
                Container chest = Viewed;
                if (!__runOriginal || !chest) return __runOriginal;
                bool from = ReferenceEquals(fromInventory, chest.GetInventory()), into = ReferenceEquals(__instance.GetInventory(), chest.GetInventory());
                if (from && into) ChestWriter.Move(chest, item, amount, pos);
                else if (from) ChestWriter.TakeTo(chest, item, amount, pos);
                else if (into) ChestWriter.Put(chest, Player.m_localPlayer, item, amount, pos);
                else return true;
                __result = true;
                return false;
            }

            // A move-click sends the whole stack to the other grid.
            [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)), HarmonyLib.HarmonyPrefix]
            private static bool Click(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                Container chest = Viewed;
                if (!__runOriginal || !chest || item == null || mod != InventoryGrid.Modifier.Move) return __runOriginal;
                if (ReferenceEquals(grid.GetInventory(), chest.GetInventory())) ChestWriter.Take(chest, item, item.m_stack);
                else ChestWriter.Put(chest, Player.m_localPlayer, item, item.m_stack);
                return false;
            }

            [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll)), HarmonyLib.HarmonyPrefix]
            private static bool TakeAll(bool __runOriginal)
            {
                Container chest = Viewed;
                if (!__runOriginal || !chest) return __runOriginal;
                ChestWriter.TakeAll(chest);
                return false;
            }

            // Place stacks into the viewed chest.
            [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll)), HarmonyLib.HarmonyPrefix]
            private static bool StackAll(Inventory __instance, ref int __result, bool __runOriginal)
            {
                Container chest = Viewed;
                if (!__runOriginal || !chest || !ReferenceEquals(__instance, chest.GetInventory())) return __runOriginal;
                ChestWriter.StackAll(chest, Player.m_localPlayer);
                __result = 0;
                return false;
            }
        }

        /// <summary>
        /// A shared chest that another player has open opens for the local player too and stays
        /// with its owner; otherwise the game decides.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        internal static class SharedOpen
        {
            private static bool Prefix(Container __instance, long uid, bool __runOriginal)
            {
                if (!__runOriginal || uid != ZNet.GetUID() || __instance.m_nview.IsOwner() || !Core.ContainerScan.InUseByAnother(__instance) ||
                    Integration.MultiUserChestYield.ModeFor(__instance) != Core.SharedMode.Full) return __runOriginal;
                InventoryGui.instance.Show(__instance);
                return false;
            }
        }
    }
}
