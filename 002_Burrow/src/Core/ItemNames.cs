/*
 * Derives names for inventory items. The prefab name comes from the drop prefab, cached per prefab
 * object, with the shared name as a fallback. The display name is localized, and two items count
 * as the same when their shared names are equal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Burrow.Core;

public static class ItemNames
{
    static readonly Dictionary<GameObject, string> prefabNames = new();

    public static string PrefabName(ItemDrop.ItemData item)
    {
        if (item == null) return "";
        if (item.m_dropPrefab != null)
        {
            if (!prefabNames.TryGetValue(item.m_dropPrefab, out var name))
            {
                // The cache is cleared whole at 4096 entries, so it never grows past that, and
                // cleared names are looked up again when next asked for.
                if (prefabNames.Count >= 4096) prefabNames.Clear();
                prefabNames[item.m_dropPrefab] = name = Utils.GetPrefabName(item.m_dropPrefab);
            }
            return name;
        }
        return item.m_shared == null ? "" : item.m_shared.m_name;
    }

    public static string DisplayName(ItemDrop.ItemData item)
        => item == null || item.m_shared == null ? "" : Language.Localize(item.m_shared.m_name);

    public static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a != null && b != null && a.m_shared != null && b.m_shared != null
            && a.m_shared.m_name == b.m_shared.m_name;
}
