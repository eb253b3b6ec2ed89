using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Burrow.Capacity;

/// <summary>
/// Container prefabs registered with ZNetScene. Shared by the capacity settings and the allowlist settings so
/// each indexes and filters them the same way.
/// </summary>
public static class ContainerPrefabs
{
    /// <summary>
    /// Empty when ZNetScene or its prefab list is missing. Names compare case-insensitively, and
    /// the first prefab with a given name wins.
    /// </summary>
    public static Dictionary<string, Container> All()
    {
        Dictionary<string, Container> results = new Dictionary<string, Container>(StringComparer.OrdinalIgnoreCase);
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || scene.m_prefabs == null)
        {
            return results;
        }

        foreach (GameObject prefab in scene.m_prefabs)
        {
            // Inactive children are searched too, so a container on a disabled child object is
            // still found.
            Container container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            if (container != null && !results.ContainsKey(prefab.name))
            {
                results[prefab.name] = container;
            }
        }

        return results;
    }
}
