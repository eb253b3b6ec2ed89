/*
 * Lets a piece's build cost be gathered from nearby containers before placement, and retries
 * placement through the resume once a deferred withdrawal finishes.
 */
using HarmonyLib;

namespace Burrow.Reach;

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class PlacementWindow
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    public static bool Prefix(Player __instance, Piece piece, bool __runOriginal)
    {
        if (!__runOriginal)
            return true;
        return ReachPayment.PreparePiece(__instance, piece, () =>
        {
            // The retry is dropped if the player is no longer local or has no build pieces.
            if (__instance != Player.m_localPlayer || __instance.m_buildPieces == null)
                return;
            __instance.TryPlacePiece(piece);
        });
    }
}
