// Stand-in for the game's world objects (global namespace, as in the game): containers that keep
// their inventory in their ZDO, the player (inventory, crafting costs, building), pieces, recipes,
// stations, wards, the item and prefab databases, global keys, the game and the player profile.
// Values the real game computes from rendering or physics (what the player looks at, where a piece
// goes, the nearby crafting station) are plain fields that the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab name of a scene copy: "piece_chest(Clone)" gives "piece_chest".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone < 0 ? name : name.Substring(0, clone)).Trim();
    }
}

public enum GlobalKeys { NoBuildCost, NoCraftCost }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);
}

/// <summary>The item prefabs (by prefab name or its hash) and the recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>The character's saved data (inventory and custom data), kept in memory; Save keeps a saved copy.</summary>
public class PlayerProfile
{
    public byte[] m_playerData, m_savedData;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.GetInventory().Save(pkg);
        pkg.Write(player.m_customData.Count);
        foreach (var pair in player.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_playerData = pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        var pkg = new ZPackage(m_playerData);
        player.GetInventory().Load(pkg);
        player.m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) player.m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    public bool Save()
    {
        m_savedData = m_playerData;
        return m_savedData != null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// For a recipe that needs only one of its ingredients: the first one the local player holds,
    /// preferring one held in full, and how many of it the craft takes.
    /// </summary>
    public void GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0; singleReqItem = null;
        Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        if (inventory == null) return;
        foreach (bool full in new[] { true, false })
            foreach (Piece.Requirement req in m_resources.Where(r => r.m_resItem))
            {
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int amount = req.GetAmount(quality) * craftMultiplier;
                ItemDrop.ItemData held = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
                if (held == null || full && inventory.CountItems(name, held.m_quality) < amount) continue;
                need = amount; singleReqItem = held;
                return;
            }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>An upgrade next to a crafting station, which it reaches within m_maxStationDistance.</summary>
public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_allExtensions.Add(this);
    private void OnDestroy() => m_allExtensions.Remove(this);
}

/// <summary>A buildable object: its build cost, and its builder kept in its ZDO.</summary>
public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        /// <summary>Level 0 or 1 (building, a fresh craft) costs m_amount; upgrading to level n costs (n-1) × m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
}

/// <summary>A ward: inside its radius only its builder and the permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

public class Smelter : MonoBehaviour
{
    public int m_maxOre = 10, m_maxFuel = 10;
    public ZNetView m_nview;
    private void Awake() => m_nview = GetComponentInParent<ZNetView>();
}

public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class OfferingBowl : MonoBehaviour { }

/// <summary>
/// A chest. Its inventory is stored in its ZDO (ZDOVars.s_items) by the owner on every change, and
/// loaded back whenever the ZDO's DataRevision moves past m_lastRevision.
/// </summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public uint m_lastRevision = uint.MaxValue;
    public bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    private void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview && m_nview.IsValid()) Load();
    }

    /// <summary>Reads the stored inventory when the ZDO changed since the last load; true when it read one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsOwner()) Save();
    }

    /// <summary>Marks the chest open (or closed) in its ZDO; the owner's own contents stay loaded.</summary>
    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        bool current = m_lastRevision == zdo.DataRevision;
        zdo.Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (current) m_lastRevision = zdo.DataRevision;
    }

    public bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || m_piece != null && m_piece.GetCreator() == playerID;

    /// <summary>The player opens the chest (or is told it is locked).</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long id = character is Player player ? player.GetPlayerID() : 0;
        if (!CheckAccess(id))
        {
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        RPC_RequestOpen(ZNet.GetUID(), id);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!CheckAccess(playerID)) return;
        // Another peer has it open: it stays with that peer.
        if (!m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1)
        {
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        m_nview.ClaimOwnership();
        if (uid == ZNet.GetUID() && InventoryGui.instance) InventoryGui.instance.Show(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        Player player = Player.GetPlayer(playerID);
        if (player && CheckAccess(playerID)) TakeAll(player);
    }

    public void TakeAll(Humanoid character) => character.GetInventory().MoveAll(m_inventory);
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ZNetView m_nview;

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    /// <summary>Drops amount of the item on the ground where the character stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || !item.m_dropPrefab || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Picks an item up from the world into the inventory; false when it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) { drop.m_itemData.m_stack = item.m_stack; return false; }
        ZNetScene.instance?.Destroy(go);
        return true;
    }
}

/// <summary>A player character; m_localPlayer is the one this peer plays.</summary>
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public float m_health = 100f;
    public bool m_dead, m_teleporting;
    /// <summary>Set by the host: what the player looks at, the station in use, where a piece goes.</summary>
    public GameObject m_hovering;
    public CraftingStation m_currentStation;
    public Vector3 m_placementPoint;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (m_nview && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); }
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => m_noPlacementCost;
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
    }

    /// <summary>Uses what the player looks at; here that opens a chest.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Container container = go ? go.GetComponentInParent<Container>() : null;
        return container != null && container.Interact(this, hold, alt);
    }

    private bool Have(Piece.Requirement req, int amount, int quality = -1) =>
        amount <= 0 || req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, quality) >= amount;

    /// <summary>The recipe's station is the one in use, and the inventory holds its costs (one of them, for a pick-one recipe).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation && (!m_currentStation || m_currentStation.m_name != recipe.m_craftingStation.m_name)) return false;
        if (recipe.m_requireOnlyOneIngredient)
        {
            recipe.GetAmount(qualityLevel, out int need, out ItemDrop.ItemData item, amount);
            return item != null && m_inventory.CountItems(item.m_shared.m_name, item.m_quality) >= need;
        }
        return recipe.m_resources.All(req => Have(req, req.GetAmount(qualityLevel) * amount));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        mode != RequirementMode.CanBuild || m_noPlacementCost || piece.m_resources.All(req => Have(req, req.GetAmount(0)));

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements.Where(r => r.m_resItem))
        {
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Builds the piece at m_placementPoint, paying its cost unless building is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!m_noPlacementCost && !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
        {
            if (!HaveRequirements(piece, RequirementMode.CanBuild))
            {
                if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            ConsumeResources(piece.m_resources, 0);
        }
        PlacePiece(piece, m_placementPoint);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos)
    {
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, pos);
        Piece built = placed.GetComponent<Piece>();
        if (built) built.SetCreator(GetPlayerID());
    }
}
