using Burrow.Core;

namespace Burrow.Reach;

/// <summary>What a cost is paid for: a fresh craft, an upgrade or a build.</summary>
public enum ReachMode
{
    Crafting,
    Upgrading,
    Building,
}

/// <summary>What reach may take from one container.</summary>
public sealed class ReachRule
{
    /// <summary>
    /// No setting narrows what a container gives, so every container has this one rule.
    /// </summary>
    internal static readonly ReachRule Any = new();

    public bool Accepts(ItemDrop.ItemData item) => item != null;
}

/// <summary>When reach pays a cost, how far it reaches and what it takes.</summary>
public static class ReachRules
{
    // The farthest, in meters, a container may stand from the player and still pay a cost.
    const float Range = 20f;

    static readonly string On = Language.Add("burrow_reach_on", "Reach is on for you.");
    static readonly string Off = Language.Add("burrow_reach_off", "Reach is off for you.");

    /// <summary>
    /// The player's own switch, flipped by ReachSettings.ToggleKey; it lasts the session.
    /// </summary>
    public static bool PlayerOff { get; private set; }

    // Every mode follows the one Enabled setting and the player's own switch.
    public static bool Active(ReachMode mode) => ReachSettings.Enabled.Value && !PlayerOff;

    // Quality 1 is a fresh craft; anything above it is an upgrade.
    public static ReachMode FromQuality(int quality) => quality > 1 ? ReachMode.Upgrading : ReachMode.Crafting;

    public static float RangeFor(Container container) => Range;

    public static ReachRule RuleFor(Container container) => ReachRule.Any;

    internal static void Toggle()
    {
        PlayerOff = !PlayerOff;
        Messages.TopLeft(PlayerOff ? Off : On);
    }
}
