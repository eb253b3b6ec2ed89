/*
 * Keeps container grid sizes in line with the capacity settings, on prefabs and on containers
 * already in the world. ApplyAll, run after ObjectDB.Awake, records each prefab's vanilla size,
 * works out the wanted sizes, writes them onto the prefabs and into the shared managed map, and
 * puts prefabs that dropped out of the settings back to their vanilla size. It then resizes loaded
 * containers from managed, or from that pass's restore map. ApplyTo and TryManaged read managed
 * later. After a successful Container.Load, CoverLoaded only widens the grid so stored items keep
 * their slots.
 */
using System;
using System.Collections.Generic;
using Burrow.Core;
using Burrow.Integration;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.PatchGuard;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Capacity;

/// <summary>
/// Applies the configured grid sizes to container prefabs and to containers already loaded, remembering each
/// prefab's vanilla size so it can be restored once a prefab is no longer managed. A resize never leaves an
/// item outside the grid.
/// </summary>
public static class ContainerSizes
{
    // Prefabs whose size is currently managed, with that size.
    private static readonly Dictionary<string, ContainerSize> managed = new Dictionary<string, ContainerSize>(StringComparer.OrdinalIgnoreCase);

    public static void ApplyAll()
    {
        // Returning here leaves managed untouched, so an early call neither applies nor reverts
        // anything.
        if (ZNetScene.instance == null)
        {
            return;
        }

        Dictionary<string, Container> prefabs = ContainerPrefabs.All();
        foreach (KeyValuePair<string, Container> pair in prefabs)
        {
            // Every prefab goes through Remember before Wanted runs, because Wanted looks vanilla
            // sizes up with VanillaSizes.TryGet and skips any prefab it can't find.
            VanillaSizes.Remember(pair.Key, pair.Value);
        }

        Dictionary<string, ContainerSize> wanted = Wanted(prefabs);
        Dictionary<string, ContainerSize> restore = new Dictionary<string, ContainerSize>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Container> pair in prefabs)
        {
            // The same call again, this time to use the returned size as the target for a restore.
            ContainerSize vanilla = VanillaSizes.Remember(pair.Key, pair.Value);
            if (wanted.TryGetValue(pair.Key, out ContainerSize size))
            {
                SetPrefab(pair.Value, size);
                managed[pair.Key] = size;
            }
            else if (managed.Remove(pair.Key))
            {
                // Only prefabs that were managed before and are no longer wanted reach this
                // branch. The restore entry lets their loaded instances revert too, since they
                // have just left managed.
                SetPrefab(pair.Value, vanilla);
                restore[pair.Key] = vanilla;
            }
        }

        // Loaded containers are handled after the prefab loop so that managed and restore are both
        // complete.
        foreach (Container container in ContainerScan.All())
        {
            ApplyLoaded(container, restore);
        }
    }

    /// <summary>The size each prefab should have under the current settings.</summary>
    private static Dictionary<string, ContainerSize> Wanted(Dictionary<string, Container> prefabs)
    {
        Dictionary<string, ContainerSize> wanted = new Dictionary<string, ContainerSize>(StringComparer.OrdinalIgnoreCase);
        ContainersModel model = CapacityModule.Set?.Current;
        // An empty result makes ApplyAll restore every prefab it was managing.
        if (!CapacitySettings.Enabled.Value || model == null)
        {
            return wanted;
        }

        // The build-tool scan is skipped when the model has no chest-wide setting.
        HashSet<string> chests = model.Chests.HasValue ? BuildableChests(prefabs) : new HashSet<string>();
        foreach (KeyValuePair<string, Container> pair in prefabs)
        {
            ContainerSizeSpec? spec = ContainerSizeDefaults.For(pair.Key, chests.Contains(pair.Key), model.Specs, model.Chests, IntegrationLinks.IsFeedContainer(pair.Value));
            // A prefab with no spec or no recorded vanilla size is left out of wanted, and so is
            // restored if it was managed.
            if (!spec.HasValue || !VanillaSizes.TryGet(pair.Key, out ContainerSize vanilla))
            {
                continue;
            }

            (int width, int height) = spec.Value.Resolve(vanilla.Width, vanilla.Height);
            // Resolve is given the vanilla size, not the current one, so running ApplyAll again
            // gives the same result and does not build on an earlier resize.
            wanted[pair.Key] = new ContainerSize(width, height);
        }

        return wanted;
    }

    /// <summary>Container prefabs that can be built from a build tool, excluding ships, carts and feed containers.</summary>
    public static HashSet<string> BuildableChests(Dictionary<string, Container> prefabs)
    {
        HashSet<string> chests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ObjectDB.instance == null)
        {
            return chests;
        }

        // A prefab counts as buildable when any item's build-piece table lists it by name.
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null)
            {
                continue;
            }

            foreach (GameObject piece in table.m_pieces)
            {
                if (piece == null || !prefabs.ContainsKey(piece.name))
                {
                    continue;
                }

                // Ships and carts hold containers but are never treated as chests.
                if (piece.GetComponentInChildren<Ship>(true) != null || piece.GetComponentInChildren<Vagon>(true) != null)
                {
                    continue;
                }

                if (IntegrationLinks.IsFeedContainer(prefabs[piece.name]))
                {
                    continue;
                }

                chests.Add(piece.name);
            }
        }

        return chests;
    }

    /// <summary>The managed size for a prefab, when one is set.</summary>
    public static bool TryManaged(string prefab, out ContainerSize size) => managed.TryGetValue(prefab, out size);

    private static void CoverLoaded(Container container)
    {
        if (container == null || !CapacitySettings.Enabled.Value)
        {
            return;
        }

        // Feed containers are covered even when their prefab is not managed.
        if (!managed.ContainsKey(ContainerScan.PrefabName(container)) && !IntegrationLinks.IsFeedContainer(container))
        {
            return;
        }

        Inventory inventory = container.GetInventory();
        if (inventory == null)
        {
            return;
        }

        // Starts from the inventory's current size, so this step can only widen the grid and never
        // shrinks it.
        ContainerSize size = Covering(inventory, new ContainerSize(inventory.GetWidth(), inventory.GetHeight()));
        if (size.Width == inventory.GetWidth() && size.Height == inventory.GetHeight())
        {
            return;
        }

        container.m_width = inventory.m_width = size.Width;
        container.m_height = inventory.m_height = size.Height;
    }

    /// <summary>The given size, widened where needed so every item's grid position stays inside it.</summary>
    private static ContainerSize Covering(Inventory inventory, ContainerSize size)
    {
        // Starting at -1 marks an empty inventory. Items at (1,0) and (7,2), for example, give
        // maxX 7 and maxY 2.
        int maxX = -1;
        int maxY = -1;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            maxX = Math.Max(maxX, item.m_gridPos.x);
            maxY = Math.Max(maxY, item.m_gridPos.y);
        }

        (int width, int height) = ContainerSizeSpec.Cover(size.Width, size.Height, maxX, maxY);
        return new ContainerSize(width, height);
    }

    private static void SetPrefab(Container prefab, ContainerSize size)
    {
        prefab.m_width = size.Width;
        prefab.m_height = size.Height;
    }

    private static void ApplyLoaded(Container container, Dictionary<string, ContainerSize> restore)
    {
        string name = ContainerScan.PrefabName(container);
        // managed is checked first, and restore only supplies a size for prefabs that were
        // reverted in this pass.
        if (managed.TryGetValue(name, out ContainerSize size) || restore.TryGetValue(name, out size))
        {
            Resize(container, name, size);
        }
    }

    /// <summary>
    /// Applies only the managed sizes and never restores, so a container whose prefab is unmanaged
    /// is left as it is.
    /// </summary>
    public static void ApplyTo(Container container)
    {
        if (container == null || !CapacitySettings.Enabled.Value)
        {
            return;
        }

        string name = ContainerScan.PrefabName(container);
        if (managed.TryGetValue(name, out ContainerSize size))
        {
            Resize(container, name, size);
        }
    }

    private static void Resize(Container container, string name, ContainerSize size)
    {
        Inventory inventory = container.GetInventory();
        if (inventory == null)
        {
            return;
        }

        // The target size is widened to cover any item that would fall outside it, so shrinking a
        // grid never leaves an item off the grid.
        size = Covering(inventory, size);
        // Container and inventory are both checked, because either one may still hold the old
        // size.
        if (inventory.GetWidth() == size.Width && inventory.GetHeight() == size.Height
            && container.m_width == size.Width && container.m_height == size.Height)
        {
            return;
        }

        container.m_width = size.Width;
        container.m_height = size.Height;
        inventory.m_width = size.Width;
        inventory.m_height = size.Height;

        ZDO zdo = container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
        // Changed is raised only when the view has a valid ZDO whose DataRevision equals the
        // container's m_lastRevision.
        if (zdo != null && container.m_lastRevision == zdo.DataRevision)
        {
            inventory.Changed(false, false);
        }
    }

    /// <summary>
    /// The resize is rerun whenever ObjectDB wakes. Guard.Run wraps it under the "container sizes"
    /// label.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class DatabasePatch
    {
        [HarmonyPostfix]
        private static void Postfix() => Guard.Run("container sizes", ContainerSizes.ApplyAll);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class LoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance, bool __result)
        {
            // Covering is only done when Load reports success.
            if (__result)
            {
                Guard.Run("container sizes", () => ContainerSizes.CoverLoaded(__instance));
            }
        }
    }
}
