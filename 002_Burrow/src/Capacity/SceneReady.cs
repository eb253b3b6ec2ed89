/*
 * Applies container sizes when Jotunn reports prefabs registered, run through a labelled guard,
 * and again after each ZNetScene Awake; every Container also gets its size in its own Awake
 * postfix.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace Burrow.Capacity;

public static class SceneReady
{
    public static void Initialize()
    {
        PrefabManager.OnPrefabsRegistered += Registered;
    }

    public static void Shutdown()
    {
        PrefabManager.OnPrefabsRegistered -= Registered;
    }

    private static void Registered() => ZalraRia.Burrow.Embedded.PatchGuard.Guard.Run("container discovery", ApplyPrefabs);

    private static void ApplyPrefabs()
    {
        // Template generation comes before ApplyAll in both the event path and the scene path.
        ContainerTemplate.GenerateIfDefault();
        ContainerSizes.ApplyAll();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ScenePatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            ApplyPrefabs();
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class ContainerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            ContainerSizes.ApplyTo(__instance);
        }
    }
}
