/*
 * Tracks which containers carry a non-empty "burrow.resource-hold" string on their ZDO, indexed by
 * that string and by their network view, and reports each start and end of tracking through
 * Changed instead of scanning chests. Harmony postfixes on Container.Awake, Load and
 * CheckForChanges and on ZNetView.ClaimOwnership, plus a prefix on ZNetView.OnDestroy, feed
 * Observe, CheckOwner, ViewChanged and ForgetView; while subscribed, NativeBundleStore.HoldChanged
 * also points at Observe. Observe keeps held, sources and views in step and raises Changed(true)
 * only when the recorded source, view or ownership differs, while Forget raises Changed(false).
 * Removing the last handler clears all three indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Burrow.Resources;

/// <summary>Edge-driven hold cleanup, no periodic chest scan.</summary>
internal static class HoldCleanupEvents
{
    /// <summary>
    /// Each held chest appears once here and once in each of sources and views; Forget indexes both
    /// directly, so all three must stay in step.
    /// </summary>
    private static readonly Dictionary<Container, Entry> held = new();
    private static readonly Dictionary<string, HashSet<Container>> sources = new(StringComparer.Ordinal);
    private static readonly Dictionary<ZNetView, HashSet<Container>> views = new();
    internal static event Action<Container, bool>? Changed;
    /// <summary>
    /// HoldChanged is assigned rather than combined, so repeated subscriptions add handlers but
    /// leave a single Observe hook.
    /// </summary>
    internal static void Subscribe(Action<Container, bool> handler) { NativeBundleStore.HoldChanged = Observe; Changed += handler; }
    internal static void Unsubscribe(Action<Container, bool> handler)
    {
        Changed -= handler;
        // Clearing waits for the last handler to leave, so a later subscriber starts from an empty
        // index and Replay has nothing to report.
        if (Changed == null) { held.Clear(); sources.Clear(); views.Clear(); NativeBundleStore.HoldChanged = null; }
    }
    internal static void Replay(Action<Container, bool> handler)
    {
        // Keys are copied because Forget removes entries during the loop; dropping a destroyed
        // chest raises Changed(false) to every handler, not just this one.
        foreach (var chest in held.Keys.ToArray())
        {
            if (chest) handler(chest, true);
            else Forget(chest);
        }
    }
    internal static IEnumerable<Container> ForSource(string source)
        => sources.TryGetValue(source, out var chests) ? (IEnumerable<Container>)chests : Array.Empty<Container>();
    internal static void Observe(Container? chest)
    {
        // Unity's bool conversion treats a destroyed Container as false, so a stale chest is
        // untracked here.
        if (!chest || chest.m_nview == null || !chest.m_nview.IsValid()) { Forget(chest); return; }
        var view = chest.m_nview;
        var source = view.GetZDO()?.GetString("burrow.resource-hold", "") ?? "";
        // An empty string means no hold; strings over 512 characters are refused the same way.
        if (source.Length == 0 || source.Length > 512) { Forget(chest); return; }
        var owned = view.IsOwner();
        // An identical entry raises nothing; any difference falls through to Forget and re-add,
        // giving Changed(false) then Changed(true).
        if (held.TryGetValue(chest, out var current) && current.Source == source && ReferenceEquals(current.View, view) && current.Owned == owned) return;
        Forget(chest);
        held[chest] = new Entry { Source = source, View = view, Owned = owned };
        if (!sources.TryGetValue(source, out var sourceChests)) sources[source] = sourceChests = new HashSet<Container>();
        sourceChests.Add(chest);
        if (!views.TryGetValue(view, out var viewChests)) views[view] = viewChests = new HashSet<Container>();
        viewChests.Add(chest);
        Changed?.Invoke(chest, true);
    }
    internal static void Forget(Container? chest)
    {
        // Uses is null instead of Unity's check so a destroyed chest can still be purged from the
        // indexes.
        if (chest is null || !held.Remove(chest, out var entry)) return;
        var sourceChests = sources[entry.Source]; sourceChests.Remove(chest);
        if (sourceChests.Count == 0) sources.Remove(entry.Source);
        var viewChests = views[entry.View]; viewChests.Remove(chest);
        if (viewChests.Count == 0) views.Remove(entry.View);
        Changed?.Invoke(chest, false);
    }
    internal static void CheckOwner(Container chest)
    {
        if (!held.TryGetValue(chest, out var entry)) return;
        // Observe covers both cases: a dead chest or view is forgotten, and an owner flip is
        // recorded again with the new flag.
        if (!chest || !entry.View || !entry.View.IsValid() || entry.View.IsOwner() != entry.Owned) Observe(chest);
    }
    internal static void ViewChanged(ZNetView view)
    {
        if (!views.TryGetValue(view, out var chests)) return;
        // Copied because CheckOwner can remove chests from this set.
        foreach (var chest in chests.ToArray()) CheckOwner(chest);
    }
    internal static void ForgetView(ZNetView view)
    {
        if (!views.TryGetValue(view, out var chests)) return;
        foreach (var chest in chests.ToArray()) Forget(chest);
    }

    private sealed class Entry { internal string Source = ""; internal ZNetView View = null!; internal bool Owned; }
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class AwakeHook { [HarmonyPostfix] private static void Postfix(Container __instance) => Observe(__instance); }
    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class LoadHook { [HarmonyPostfix] private static void Postfix(Container __instance) => Observe(__instance); }
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    private static class OwnerHook { [HarmonyPostfix] private static void Postfix(Container __instance) => CheckOwner(__instance); }
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ClaimOwnership))]
    private static class ClaimHook { [HarmonyPostfix] private static void Postfix(ZNetView __instance) => ViewChanged(__instance); }
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.OnDestroy))]
    private static class DestroyHook { [HarmonyPrefix] private static void Prefix(ZNetView __instance) => ForgetView(__instance); }
}
