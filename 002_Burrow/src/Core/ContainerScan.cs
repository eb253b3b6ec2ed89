using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Burrow.Integration;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Core;

/// <summary>What Burrow wants a container for.</summary>
public enum ContainerUse
{
    Reach,
}

/// <summary>
/// The containers alive in the scene, and which of them count: the container settings, the
/// allowlist, the local player's access and, while honoured, the wards decide.
/// </summary>
public static class ContainerScan
{
    // Every container that woke with a live ZDO; destroyed ones are dropped when read.
    private static readonly HashSet<Container> live = new HashSet<Container>();

    /// <summary>Changes each time a chest loads its contents.</summary>
    public static int LoadedVersion { get; private set; }

    /// <summary>A copy, so callers may claim or change chests while they walk it.</summary>
    public static IReadOnlyCollection<Container> All()
    {
        live.RemoveWhere(c => !c);
        return live.ToArray();
    }

    /// <summary>The prefab name of the object the container belongs to, so a ship's hold gives the ship.</summary>
    public static string PrefabName(Container container)
        => Utils.GetPrefabName(container.m_nview != null ? container.m_nview.gameObject : container.gameObject);

    public static bool IsShip(Container container) => container.GetComponentInParent<Ship>() != null;

    public static bool IsCart(Container container) => container.GetComponentInParent<Vagon>() != null;

    public static bool IsPrivateChest(Container container) => container.m_privacy == Container.PrivacySetting.Private;

    /// <summary>
    /// The container counts for the local player, though it may not be loaded, this peer's, or free
    /// yet.
    /// </summary>
    public static bool MayBecomeUsable(Container container, ContainerUse use)
    {
        Player player = Player.m_localPlayer;
        if (!container || !player || container.m_nview == null || !container.m_nview.IsValid()
            || !ContainerRules.IsEnabled(PrefabName(container))
            || IsShip(container) && !CoreSettings.Ships.Value
            || IsCart(container) && !CoreSettings.Carts.Value
            || IsPrivateChest(container) && !CoreSettings.PlayerChests.Value)
        {
            return false;
        }

        long id = player.GetPlayerID();
        return container.CheckAccess(id) && (!CoreSettings.HonourWards.Value || WardAllows(container, id));
    }

    /// <summary>
    /// Counts, has loaded its contents and no other player has it open. Resource holds skip it
    /// through a patch, so it must stay a real call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUsable(Container container, ContainerUse use)
        => MayBecomeUsable(container, use) && container.m_lastRevision != uint.MaxValue && !InUseByAnother(container);

    /// <summary>The usable containers within radius, nearest first.</summary>
    public static IEnumerable<Container> Nearby(Vector3 position, float radius, ContainerUse use)
        => All().Where(c => Vector3.Distance(position, c.transform.position) <= radius && IsUsable(c, use))
            .OrderBy(c => Vector3.Distance(position, c.transform.position));

    /// <summary>Takes the chest's network ownership unless another player has it open.</summary>
    public static bool Claim(Container container)
    {
        ZNetView view = container ? container.m_nview : null;
        if (view == null || !view.IsValid() || !view.IsOwner() && InUseByAnother(container))
        {
            return false;
        }

        view.ClaimOwnership();
        return view.IsOwner();
    }

    public static void Save(Container container) => container.Save();

    /// <summary>
    /// Open in another player's window: the chest's ZDO says in use, and not for this player's (only
    /// the owner's window marks it).
    /// </summary>
    public static bool InUseByAnother(Container container)
        => container.m_nview != null && container.m_nview.IsValid() && container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1
            && !(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == container && container.m_nview.IsOwner());

    /// <summary>A shared chest: several players use it at once and its owner applies every change.</summary>
    public static bool SharedReach(Container container) => MultiUserChestYield.ModeFor(container) == SharedMode.Full;

    public static bool AnyTracked(string source, Func<Container, string, bool> match) => All().Any(c => match(c, source));

    /// <summary>
    /// False only for a chest that heeds wards and lies under enabled wards none of which lets the
    /// player in.
    /// </summary>
    internal static bool WardAllows(Container container, long player)
    {
        if (!container.m_checkGuardStone)
        {
            return true;
        }

        bool covered = false;
        foreach (PrivateArea area in PrivateArea.m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(container.transform.position, 0))
            {
                continue;
            }

            if ((area.m_piece && area.m_piece.GetCreator() == player) || area.IsPermitted(player))
            {
                return true;
            }

            covered = true;
        }

        return !covered;
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class Track
    {
        // Prefabs and placement ghosts have no ZDO and are not in the scene's world.
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            if (__instance.m_nview != null && __instance.m_nview.IsValid())
            {
                live.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class Loaded
    {
        [HarmonyPostfix]
        private static void Postfix(bool __result)
        {
            if (__result)
            {
                LoadedVersion++;
            }
        }
    }
}
