using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Burrow.Core;

/// <summary>Whether the chests near the player are still on their way: asked for, or loading.</summary>
public static class ContainerReadiness
{
    // When each chest of another peer was asked for.
    private static readonly Dictionary<Container, double> asked = new Dictionary<Container, double>();

    /// <summary>
    /// Asks for every chest within radius that may become usable and is another peer's, by claiming
    /// it once. True while one of them has not loaded, or was asked for less than seconds ago and
    /// is not this peer's yet. Shared chests are not asked for: their owner applies every change.
    /// </summary>
    public static bool AskNearby(float radius, ContainerUse use, float seconds)
    {
        foreach (Container gone in asked.Keys.Where(c => !c).ToArray())
        {
            asked.Remove(gone);
        }

        Player player = Player.m_localPlayer;
        if (!player)
        {
            return false;
        }

        double now = Time.realtimeSinceStartupAsDouble;
        bool waiting = false;
        foreach (Container chest in ContainerScan.All())
        {
            if (Vector3.Distance(player.transform.position, chest.transform.position) > radius || !ContainerScan.MayBecomeUsable(chest, use))
            {
                continue;
            }

            if (chest.m_lastRevision == uint.MaxValue)
            {
                waiting = true;
            }
            else if (chest.m_nview.IsOwner() || ContainerScan.SharedReach(chest))
            {
                asked.Remove(chest);
            }
            else
            {
                if (!asked.TryGetValue(chest, out double at))
                {
                    asked[chest] = at = now;
                    ContainerScan.Claim(chest);
                }

                waiting |= !chest.m_nview.IsOwner() && now - at < seconds;
            }
        }

        return waiting;
    }
}

public static class ContainerClaim
{
    /// <summary>
    /// A chest that still carries the hold of the decision being recovered is taken even while
    /// another player has it open, since the hold keeps every other writer off it; any other chest
    /// only as ContainerScan.Claim takes it.
    /// </summary>
    public static bool ClaimForRecovery(Container chest, string source)
    {
        ZNetView view = chest ? chest.m_nview : null;
        if (view == null || !view.IsValid() || view.GetZDO().GetString(Burrow.Resources.NativeBundleStore.HoldKey, "") != source)
        {
            return ContainerScan.Claim(chest);
        }

        view.ClaimOwnership();
        return view.IsOwner();
    }
}
