using System;
using System.Collections.Generic;
using System.Linq;
using Burrow.Core;

namespace Burrow.Stow
{
    /// <summary>
    /// The local player's favourite items (by prefab name) and favourite slots, kept in the
    /// player's custom data so that they save with the character. Sorting and Place stacks leave
    /// them where they are.
    /// </summary>
    public static class Favourites
    {
        const string ItemKey = "burrow.favourite.item.";
        const string SlotKey = "burrow.favourite.slot.";

        public static bool IsFavouriteItem(ItemDrop.ItemData item) =>
            item != null && Has(ItemKey + ItemNames.PrefabName(item));

        public static bool IsFavouriteSlot(Vector2i slot) => Has(SlotId(slot));

        static string SlotId(Vector2i slot) => SlotKey + slot.x + "," + slot.y;

        public static IEnumerable<string> FavouriteItemNames()
        {
            var player = Player.m_localPlayer;
            return player == null ? Enumerable.Empty<string>() : player.m_customData.Keys
                .Where(key => key.StartsWith(ItemKey, StringComparison.Ordinal))
                .Select(key => key.Substring(ItemKey.Length)).ToList();
        }

        // The favourite keys act on the item the cursor holds from the player's inventory.
        internal static void ToggleItem()
        {
            if (Held() is ItemDrop.ItemData item) Toggle(ItemKey + ItemNames.PrefabName(item));
        }

        internal static void ToggleSlot()
        {
            if (Held() is ItemDrop.ItemData item) Toggle(SlotId(item.m_gridPos));
        }

        static ItemDrop.ItemData Held()
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            return player != null && InventoryGui.IsVisible() && gui.m_dragInventory == player.GetInventory()
                ? gui.m_dragItem : null;
        }

        static bool Has(string key) => Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey(key);

        static void Toggle(string key)
        {
            var data = Player.m_localPlayer.m_customData;
            if (!data.Remove(key)) data[key] = "1";
        }
    }
}
