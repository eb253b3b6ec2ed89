/*
 * Binds the two settings that limit changes to a chest owned by another client, and registers the
 * messages shown when such a change fails or is refused. Initialize must run before either entry
 * is read. Both entries carry a range, so BepInEx clamps any value outside it, whether set in the
 * file or at run time.
 */
using BepInEx.Configuration;
using Burrow.Core;
using ZalraRia.Burrow.Embedded.SyncedConfig;

namespace Burrow.Shared
{
    /// <summary>"7. Shared Chests": changes to a chest that another player's client owns.</summary>
    public static class SharedSettings
    {
        public const string Section = "7. Shared Chests";

        public static ConfigEntry<float> RequestTimeout { get; internal set; }

        public static ConfigEntry<float> TransferRadius { get; internal set; }
    }

    public static class SharedModule
    {
        public static void Initialize(SyncedConfiguration synced)
        {
            // The range runs from 0.5 to 30 seconds. A file value of 0.1 is read as 0.5, and 90 is
            // read as 30.
            SharedSettings.RequestTimeout = synced.Bind(SharedSettings.Section, "Request Timeout", 2f,
                "Seconds to wait for the chest owner's answer before the change is given up.",
                true, new AcceptableValueRange<float>(0.5f, 30f));
            // A radius of 0 is inside the range, and 70 is clamped to 50.
            SharedSettings.TransferRadius = synced.Bind(SharedSettings.Section, "Transfer Radius", 30f,
                "The farthest, in meters, a player may stand from a chest another client owns and still change it.",
                true, new AcceptableValueRange<float>(0f, 50f));

            Language.Add("burrow_shared_noanswer", "The chest's owner did not answer.");
            Language.Add("burrow_shared_chestfull", "The chest is full.");
            Language.Add("burrow_shared_denied", "The chest's owner refused the change.");
            Language.Add("burrow_shared_readonly", "Another player holds this chest right now.");
        }
    }
}
