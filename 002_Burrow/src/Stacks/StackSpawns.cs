using System;
using Burrow.Core;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Stacks;

public static partial class StacksModule
{
    /// <summary>How far a dropped item looks for piles of the same item to join.</summary>
    private const float JoinRadius = 4f;

    /// <summary>
    /// Hooks the game's item spawns: while Burrow owns the stacks feature, an item that appears in
    /// the world joins the piles of the same item lying near it, up to their stack size, instead of
    /// lying beside them. Off, the hook does nothing and stacks are left to others.
    /// </summary>
    public static void HookSpawns(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Start"), postfix: new HarmonyMethod(typeof(StacksModule), nameof(Spawned)));
    }

    private static void Spawned(ItemDrop __instance)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!StacksSettings.Enabled.Value || view == null || !view.IsOwner())
        {
            return;
        }

        ItemDrop.ItemData item = __instance.m_itemData;
        int before = item.m_stack;
        foreach (ItemDrop pile in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
        {
            ZNetView pileView = pile.GetComponent<ZNetView>();
            if (pile == __instance || pileView == null || !pileView.IsOwner() || !Same(pile.m_itemData, item)
                || Vector3.Distance(pile.transform.position, __instance.transform.position) > JoinRadius)
            {
                continue;
            }

            int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - pile.m_itemData.m_stack);
            if (moved <= 0)
            {
                continue;
            }

            pile.m_itemData.m_stack += moved;
            pile.Save();
            item.m_stack -= moved;
            if (item.m_stack == 0)
            {
                ZNetScene.instance.Destroy(__instance.gameObject);
                return;
            }
        }

        if (item.m_stack != before)
        {
            __instance.Save();
        }
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => ItemNames.SameItem(a, b) && a.m_quality == b.m_quality && a.m_variant == b.m_variant && a.m_worldLevel == b.m_worldLevel;
}
