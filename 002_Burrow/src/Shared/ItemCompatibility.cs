/*
 * ItemCompatibility keys an item by serializing a normalized clone through ItemPacket, so items
 * differing only in stack size, grid position, equipped state or picked-up flag share a key; Same
 * compares those keys. ItemPacket writes the drop prefab name followed by the game's save data,
 * and Read rebuilds an item by cloning the prefab's item data and loading onto it.
 */
using System;
using UnityEngine;

namespace Burrow.Shared
{
    internal static class ItemCompatibility
    {
        internal static bool Same(ItemDrop.ItemData left, ItemDrop.ItemData right)
        {
            string key = Key(left);
            // A null key never matches, so two keyless items are not treated as the same.
            return key != null && string.Equals(key, Key(right), StringComparison.Ordinal);
        }

        internal static string Key(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return null;
            ItemDrop.ItemData normalized = item.Clone();
            normalized.m_stack = 1;
            normalized.m_gridPos = new Vector2i(0, 0);
            normalized.m_equipped = false;
            normalized.m_pickedUp = true;
            ZPackage package = new ZPackage();
            if (!ItemPacket.Write(package, normalized)) return null;
            return Convert.ToBase64String(package.GetArray());
        }
    }

    public static class ItemPacket
    {
        public static bool Write(ZPackage pkg, ItemDrop.ItemData item)
        {
            string prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            pkg.Write(prefab);
            // The empty name is still written, so a reader sees it and returns null without
            // reading further data.
            if (prefab.Length == 0) return false;
            item.Save(pkg);
            return true;
        }

        public static ItemDrop.ItemData Read(ZPackage pkg)
        {
            string prefabName = pkg.ReadString();
            if (prefabName.Length == 0) return null;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning($"Burrow: received an item of unknown prefab {prefabName}");
                return null;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            ItemDrop.ItemData.Load(pkg, item, Version.Item.Backpacks);
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            if (item.m_stack < 1) item.m_stack = 1;
            return item;
        }

        public static ItemDrop.ItemData Copy(ItemDrop.ItemData item, int amount)
        {
            ItemDrop.ItemData copy = item.Clone();
            // The amount is clamped to between 1 and the source stack; with a stack of 5, amount 8
            // gives 5 and amount 0 gives 1.
            copy.m_stack = Mathf.Clamp(amount, 1, Mathf.Max(1, item.m_stack));
            copy.m_equipped = false;
            return copy;
        }
    }
}
