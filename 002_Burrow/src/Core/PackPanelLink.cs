using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace Burrow.Core;

public static class PackPanelLink
{
    public const string Guid = "evdenia.packpanel";
    public const string KeySection = "3. Key Ring";

    /// <summary>
    /// The host replaces this. The default null means there is no registry, and Current turns any
    /// throw into null too.
    /// </summary>
    public static Func<CapabilityRegistry> Registry = () => null;

    // The host's capability registry, or null when there is none or it fails.
    static CapabilityRegistry Current()
    {
        try { return Registry(); }
        catch { return null; }
    }

    // The inventory owner and the capabilities read from it.
    static readonly FeatureLink inventoryOwner = new(FeatureOwnerContract.Id("inventory"));
    static readonly CapabilityLink<Func<Tuple<bool, int, int, int>>> layout = new(
        "meadworks.inventory.layout", InventoryLayoutContract.ContractVersion);
    static readonly CapabilityLink<Func<Tuple<int, IReadOnlyCollection<string>>>> keyRing = new(
        "meadworks.inventory.keyring", KeyRingContract.ContractVersion);

    /// <summary>
    /// Null unless the plugin is loaded and its component is active and enabled.
    /// </summary>
    static ConfigFile PackPanel
        => Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null
            && info.Instance.isActiveAndEnabled ? info.Instance.Config : null;

    /// <summary>
    /// A null config counts as disabled. A config without the "Enabled" entry counts as enabled.
    /// </summary>
    static bool Enabled(ConfigFile config)
        => config != null
            && (!config.TryGetEntry("1. Inventory", "Enabled", out ConfigEntry<bool> enabled) || enabled.Value);

    public static bool OwnerPresent
        => inventoryOwner.TryOwned(Current(), out _);

    // The host owns the inventory and lays it out.
    public static bool OwnerLaysOut
        => inventoryOwner.TryOwned(Current(), out var laysOut) && laysOut;

    public static bool PackPanelLaysOut => Enabled(PackPanel);

    /// <summary>
    /// True while PackPanel is loaded, even when its inventory option is off.
    /// </summary>
    public static bool Present => PackPanel != null || OwnerPresent;

    // Both layouts enabled at once.
    public static bool Ambiguous => PackPanelLaysOut && OwnerLaysOut;

    // The player's inventory is laid out by PackPanel or by the host.
    public static bool LaysOutInventory => PackPanelLaysOut || OwnerLaysOut;

    // The host's inventory grid, when it offers one that it lays out.
    public static bool TryOwnerGrid(out InventoryLayout grid)
    {
        grid = default;
        layout.TryGet(Current(), out var owned);
        // A grid that is offered but not laid out by the host gives false.
        return InventoryLayoutContract.TryRead(owned, out grid) && grid.LaysOut;
    }

    // The key ring comes from the host when it owns the inventory, otherwise
    // from PackPanel's Key Stack and Key Items entries; with both layouts
    // enabled there is none.

    static IReadOnlyCollection<string> cachedNames = Array.Empty<string>();
    /// <summary>
    /// Compared by reference, so an equal string in a new instance is split again. That gives the
    /// same names, only at extra cost.
    /// </summary>
    static string cachedRaw;

    // Splits the comma-separated Key Items entry, cached while the raw string
    // stays the same instance.
    static IReadOnlyCollection<string> PackPanelKeyNames(string raw)
    {
        // A null raw on the first call matches the null cachedRaw and returns the empty list.
        if (!ReferenceEquals(raw, cachedRaw))
        {
            var names = new List<string>();
            // Blank parts are dropped, for example "a, ,b" gives ["a", "b"].
            foreach (var part in (raw ?? "").Split(','))
                if (part.Trim().Length > 0) names.Add(part.Trim());
            cachedRaw = raw; cachedNames = names;
        }
        return cachedNames;
    }

    public static bool TryKeyRing(out int stack, out IReadOnlyCollection<string> items)
    {
        stack = 0;
        items = Array.Empty<string>();
        // With both layouts enabled there is no key ring: false, with stack 0 and no items.
        if (Ambiguous) return false;
        // The host wins even when it doesn't lay out. A failed host read returns false without
        // falling back to PackPanel.
        if (OwnerPresent)
        {
            keyRing.TryGet(Current(), out var owned);
            return KeyRingContract.TryRead(owned, out stack, out items);
        }
        var panel = PackPanel;
        // Key Stack is required. A missing Key Items entry just gives no names.
        if (panel == null || !panel.TryGetEntry(KeySection, "Key Stack", out ConfigEntry<int> keyStack))
            return false;
        stack = keyStack.Value;
        items = !panel.TryGetEntry(KeySection, "Key Items", out ConfigEntry<string> keyItems)
            ? Array.Empty<string>() : PackPanelKeyNames(keyItems.Value);
        return true;
    }

    // An entry of PackPanel's own config, or null when it is absent.
    public static ConfigEntry<T> PackPanelEntry<T>(string section, string key)
    {
        var panel = PackPanel;
        return panel != null && panel.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : null;
    }
}
