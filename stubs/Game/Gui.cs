// Stand-in for the game's interface (global namespace, as in the game): the inventory window with
// its crafting and grids, the HUD and its messages (printed to standard output with a "[hud]"
// prefix), localization, and the other windows' visibility, which the host sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The game's words by token; Localize swaps each "$token" for its word in the selected language.</summary>
public class Localization
{
    public static Localization m_instance;
    public static Localization instance
    {
        get
        {
            if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage("English"); }
            return m_instance;
        }
    }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>Switches language; the words of the former language are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        return true;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Console.WriteLine("[hud:" + type + "] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool UserHidden;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("root", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
    }
    public static bool IsUserHidden() => UserHidden;
}

public class Menu : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Minimap : MonoBehaviour
{
    public static bool Open;
    public static bool IsOpen() => Open;
}

public class StoreGui : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class TextViewer : MonoBehaviour
{
    public static bool ShowingIntro;
    public static bool IsShowingIntro() => ShowingIntro;
}

public class TextInput : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

/// <summary>Components the game puts on its buttons and texts.</summary>
public class ButtonTextColor : MonoBehaviour { }
public class ButtonImageColor : MonoBehaviour { }
public class Localize : MonoBehaviour { }

/// <summary>One grid of the inventory window, showing an inventory.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts amount of item from fromInventory at pos of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

/// <summary>
/// The inventory window: the player's grid, the open chest's grid, the item being dragged and the
/// crafting panel (selected recipe, upgrade item, multi-craft amount).
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_playerGrid = Grid("PlayerGrid");
        m_containerGrid = Grid("ContainerGrid");
    }

    private InventoryGrid Grid(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        return go.AddComponent<InventoryGrid>();
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Opens the window, with the chest's grid when a chest is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_playerGrid.m_inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        m_containerGrid.m_inventory = container ? container.GetInventory() : null;
    }

    public void Hide()
    {
        SetupDragItem(null, null, 1);
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.m_inventory = null;
    }

    /// <summary>Picks an item up for dragging (a null item drops the drag).</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) UnityEngine.Object.Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("DragItem") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>
    /// A click on a grid cell: Move sends the stack to the other grid; otherwise the first click picks
    /// the item up and the next click puts it down at pos.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (mod == InventoryGrid.Modifier.Move)
        {
            if (item == null) return;
            InventoryGrid other = grid == m_playerGrid ? m_containerGrid : m_playerGrid;
            other.GetInventory()?.MoveItemToThis(grid.GetInventory(), item);
        }
        else if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Math.Max(1, item.m_stack / 2) : item.m_stack);
        }
        else if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer && Player.m_localPlayer)
            m_currentContainer.RPC_RequestTakeAll(ZNet.GetUID(), Player.m_localPlayer.GetPlayerID());
    }

    /// <summary>
    /// Crafts the selected recipe (or upgrades m_craftUpgradeItem one quality level): checks and spends
    /// the player's resources unless crafting is free, then adds the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null || recipe.m_item == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.NoCostCheat() && !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
        {
            if (!player.HaveRequirements(recipe, false, quality, multiplier))
            {
                if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            if (recipe.m_requireOnlyOneIngredient)
            {
                recipe.GetAmount(quality, out int need, out ItemDrop.ItemData item, multiplier);
                player.GetInventory().RemoveItem(item.m_shared.m_name, need, item.m_quality);
            }
            else player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.m_shared.m_maxDurability;
            player.GetInventory().Changed();
        }
        else
            player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount * multiplier, quality, 0,
                player.GetPlayerID(), player.GetPlayerName());
    }
}
