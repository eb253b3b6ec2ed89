/*
 * After the local player places a piece that holds a container, finds the scanned container
 * closest to the placement point, within 1.5 units, and shows its reach links. This happens only
 * when reach and link display are enabled and the player has not turned reach off.
 */
using Burrow.Core;
using HarmonyLib;
using UnityEngine;

namespace Burrow.Reach;

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
public static class PlacedContainerPatch
{
    const float MatchDistance = 1.5f;

    [HarmonyPostfix]
    public static void Postfix(Player __instance, Piece piece, Vector3 pos)
    {
        if (__instance != Player.m_localPlayer || piece == null ||
            !ReachSettings.Enabled.Value || !ReachSettings.ShowLinks.Value ||
            ReachRules.PlayerOff)
            return;
        // Passing true also finds containers on inactive child objects.
        if (piece.GetComponentInChildren<Container>(true) == null)
            return;

        var container = Nearest(pos);
        if (container != null)
            ReachLinks.Show(container);
    }

    static Container Nearest(Vector3 pos)
    {
        Container best = null;
        // Starting at MatchDistance means a container farther away than 1.5 units is never chosen.
        float bestDistance = MatchDistance;
        foreach (var c in ContainerScan.All())
        {
            var d = Vector3.Distance(pos, c.transform.position);
            // Because the test is <=, a later container at exactly the same distance replaces the
            // earlier one.
            if (d <= bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }
}
