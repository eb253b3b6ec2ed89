/*
 * Holds item and fuel limits, maps scene prefabs that carry a Smelter, resolves a station's prefab
 * name, and caches the first limits read for each prefab name.
 */
using System;
using UnityEngine;

namespace Burrow.Capacity;

public readonly struct StationCaps
{
    public int Items { get; }

    public int Fuel { get; }

    /// <summary>
    /// Empty only when both are zero; items 0, fuel 5 is not.
    /// </summary>
    public bool IsEmpty => Items == 0 && Fuel == 0;

    public StationCaps(int items, int fuel)
    {
        Items = items;
        Fuel = fuel;
    }

    public override string ToString() => $"items {Items}, fuel {Fuel}";
}

public static class StationPrefabs
{
    public static System.Collections.Generic.Dictionary<string, Smelter> All()
    {
        // Keys ignore case, and the first prefab found under a name is kept.
        var map = new System.Collections.Generic.Dictionary<string, Smelter>(StringComparer.OrdinalIgnoreCase);
        var scene = ZNetScene.instance;
        if (scene == null || scene.m_prefabs == null)
        {
            return map;
        }

        foreach (var prefab in scene.m_prefabs)
        {
            var station = prefab != null ? prefab.GetComponentInChildren<Smelter>(true) : null;
            if (station != null && !map.ContainsKey(prefab.name))
            {
                map[prefab.name] = station;
            }
        }

        return map;
    }

    public static string NameOf(Smelter station)
    {
        if (station == null)
        {
            return "";
        }

        // The name comes from the station's own ZNetView, else a parent's, else the station's own
        // object.
        var nview = station.m_nview != null ? station.m_nview : station.GetComponentInParent<ZNetView>();
        return Utils.GetPrefabName(nview != null ? nview.gameObject : station.gameObject);
    }
}

public static class VanillaCaps
{
    private static readonly System.Collections.Generic.Dictionary<string, StationCaps> byPrefab =
        new System.Collections.Generic.Dictionary<string, StationCaps>(StringComparer.OrdinalIgnoreCase);

    public static StationCaps Remember(string prefabName, Smelter prefab)
    {
        // The first call fixes the limits, and later calls return them without reading the prefab.
        // Negatives clamp to zero: m_maxOre -3 gives items 0.
        if (!byPrefab.TryGetValue(prefabName, out var capacity))
        {
            capacity = new StationCaps(Mathf.Max(0, prefab.m_maxOre), Mathf.Max(0, prefab.m_maxFuel));
            byPrefab[prefabName] = capacity;
        }

        return capacity;
    }
}
