using Burrow.Core;

namespace Burrow.Reach;

public static partial class ReachModule
{
    // Every frame: the player's own reach switch.
    public static void Tick()
    {
        if (ReachSettings.Enabled.Value && Keys.Pressed(ReachSettings.ToggleKey))
            ReachRules.Toggle();
    }
}
