// Stand-in for the game's items and inventories (global namespace, as in the game): ItemDrop and its
// ItemData, grid Inventory with stacking, moving and saving to a ZPackage, and Vector2i.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>
/// An item prefab, or an item lying in the world, whose data is kept in its ZDO; its ItemData is
/// what inventories hold.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray("itemData") : null;
        if (data != null) ItemData.Load(new ZPackage(data), m_itemData);
    }

    /// <summary>The first frame in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Save();

    public void Save()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_itemData.Save(pkg);
        m_nview.GetZDO().Set("itemData", pkg.GetArray());
    }

    /// <summary>Puts amount of the item into the world at position, as a copy of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1, m_variant, m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public float m_weight = 1f, m_maxDurability = 100f;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>
        /// Writes everything but the prefab name, which the caller writes before; durability cut to
        /// hundredths. The picked-up flag marks an item new to its holder and is not saved.
        /// </summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack); pkg.Write((float)Math.Floor(m_durability * 100f) / 100f); pkg.Write(m_gridPos); pkg.Write(m_equipped);
            pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_crafterID); pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
        }

        /// <summary>The item save format (Version.Item names its versions).</summary>
        public const int CurrentVersion = Version.Item.Backpacks;

        /// <summary>Reads what Save wrote (in the given format) into an item already made from its prefab.</summary>
        public static void Load(ZPackage pkg, ItemData item, int version = CurrentVersion)
        {
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int i = pkg.ReadInt(); i > 0; i--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
        }
    }
}

/// <summary>
/// A grid of item stacks. Adding tops up matching stacks first and then takes empty slots; every
/// change calls m_onChanged (a container saves itself from there).
/// </summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void Changed(bool refreshCraftingOnly = false, bool weightOnly = false) => m_onChanged?.Invoke();

    /// <summary>The first free cell, scanning rows from the top (or from the bottom); (-1,-1) when full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

    private static bool Stacks(ItemDrop.ItemData held, ItemDrop.ItemData item) =>
        held != item && held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality &&
        held.m_worldLevel == item.m_worldLevel && held.m_stack < held.m_shared.m_maxStackSize;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    /// <summary>Places what fits; the item itself goes into the first free slot, leftovers stay on it.</summary>
    private bool Place(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData held in m_inventory.ToArray())
        {
            if (item.m_stack <= 0) break;
            if (!Stacks(held, item)) continue;
            int n = Math.Min(item.m_stack, max - held.m_stack);
            held.m_stack += n; item.m_stack -= n;
        }
        while (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) return false;
            ItemDrop.ItemData placed = item;
            if (item.m_stack > max) { placed = item.Clone(); placed.m_stack = max; }
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            if (placed == item) return true;
            item.m_stack -= max;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = Place(item);
        Changed();
        return all;
    }

    /// <summary>Adds amount of item at (x, y): into the empty cell as a copy, or onto a matching stack there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null && (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize)) return false;
        if (there != null) there.m_stack += amount;
        else { ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy); }
        Changed();
        return true;
    }

    /// <summary>Makes a new item from its prefab (crafting); null when the prefab is unknown or it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = Game.m_worldLevel;
        item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount units by shared name, smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).OrderBy(i => i.m_stack).ToArray())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves the whole stack in wherever it fits; what does not fit stays behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.m_inventory.Remove(item)) return false;
        bool all = Place(item);
        if (!all) fromInventory.m_inventory.Add(item);
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return all;
    }

    /// <summary>Moves amount of item to cell (x, y): into an empty cell or onto a matching stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height || !fromInventory.ContainsItem(item)) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null)
        {
            if (!Stacks(there, item)) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            there.m_stack += amount; item.m_stack -= amount;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        else if (amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount; part.m_gridPos = new Vector2i(x, y);
            item.m_stack -= amount;
            m_inventory.Add(part);
        }
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
            if (!item.m_equipped) MoveItemToThis(fromInventory, item);
    }

    /// <summary>
    /// "Place stacks": every item of fromInventory that this inventory already holds moves in, as far
    /// as it fits, except what the local player has equipped. Returns the number of stacks moved.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        Humanoid owner = Player.m_localPlayer;
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (!m_inventory.Any(held => held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality))
                continue;
            if (owner != null && owner.IsItemEquiped(item))
                continue;
            int before = item.m_stack;
            fromInventory.m_inventory.Remove(item);
            if (!Place(item)) fromInventory.m_inventory.Add(item);
            if (item.m_stack != before) moved++;
        }
        fromInventory.Changed();
        Changed();
        if (message && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(ItemDrop.ItemData.CurrentVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            item.Save(pkg);
        }
    }

    /// <summary>Replaces the contents with what Save wrote; items whose prefab ObjectDB lacks are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            item.m_dropPrefab = prefab;
            if (drop != null) m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The game's data format versions; Item is the item data's. Files that mean System.Version alias it.</summary>
public static class Version
{
    public static class Item
    {
        public const int Backpacks = 1;
    }
}
