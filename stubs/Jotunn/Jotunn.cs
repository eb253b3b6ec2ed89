// Stand-in for Jotunn, the modding library, which cannot be had here: its prefab-ready event, which the
// host raises, and the network compatibility attribute.
using System;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        /// <summary>Raised once the game's prefabs are registered.</summary>
        public static event Action OnPrefabsRegistered;

        /// <summary>Called by the host when the prefabs are registered.</summary>
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Whether every player must have the add-on, and how closely versions must agree.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { Level = level; Strictness = strictness; }
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
    }
}
