/*
 * Caches each container prefab's width and height the first time its name is seen, ignoring case,
 * and looks them up later.
 */
using System;
using System.Collections.Generic;

namespace Burrow.Capacity;

public static class VanillaSizes
{
    private static readonly Dictionary<string, ContainerSize> byPrefab =
        new Dictionary<string, ContainerSize>(StringComparer.OrdinalIgnoreCase);

    public static ContainerSize Remember(string prefabName, Container prefab)
    {
        // A cached name returns the stored size without reading the prefab.
        if (!byPrefab.TryGetValue(prefabName, out var size))
        {
            size = new ContainerSize(prefab.m_width, prefab.m_height);
            byPrefab[prefabName] = size;
        }

        return size;
    }

    public static bool TryGet(string prefabName, out ContainerSize size)
    {
        return byPrefab.TryGetValue(prefabName, out size);
    }
}
