// Stand-in for HarmonyX, the Harmony build that BepInEx ships and no registry here serves: the one
// member of it that Burrow calls, on top of Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
