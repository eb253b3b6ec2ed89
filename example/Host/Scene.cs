// The small world the host builds with the game stand-in once the plug-in has loaded, as the game
// loads its scene: the scene objects, the item and scene prefabs with their recipes and build pieces,
// the local player, and the game's own words in two languages. The game's save (the world's ZDOs
// and the character) is kept under saves/ in the root folder, written at quit and read at the start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Host;

/// <summary>
/// All state here is static and set up by Build, which must run once before Save, Place, Find and
/// the lookups, since they use Player, the prefab root and the instances Build brings up.
/// </summary>
static class Scene
{
    /// <summary>
    /// The local player's component, made in Build; Save writes its character and Inventory(null)
    /// reads its inventory.
    /// </summary>
    public static Player Player;
    /// <summary>The local player: Tester, or Guest on the peer that joins.</summary>
    public static (long Id, string Name) Me => Program.Joining ? (8, "Guest") : (7, "Tester");
    /// <summary>
    /// Objects by the name they were placed under, matched without regard to case; Place, Find and
    /// the world load fill it. An entry can point at a destroyed object, so readers test the value
    /// with Unity's bool check before use.
    /// </summary>
    public static readonly Dictionary<string, GameObject> Placed = new(StringComparer.OrdinalIgnoreCase);
    static Transform prefabs;

    // The game's words: token, English, German.
    static readonly string[][] Words =
    {
        new[] { "item_wood", "Wood", "Holz" }, new[] { "item_stone", "Stone", "Stein" },
        new[] { "item_resin", "Resin", "Harz" }, new[] { "item_flint", "Flint", "Feuerstein" },
        new[] { "item_coins", "Coins", "Münzen" }, new[] { "item_leatherscraps", "Leather scraps", "Lederfetzen" },
        new[] { "item_club", "Club", "Keule" }, new[] { "item_hammer", "Hammer", "Hammer" },
        new[] { "piece_chestwood", "Chest", "Truhe" }, new[] { "piece_chest", "Reinforced chest", "Verstärkte Truhe" },
        new[] { "piece_chestprivate", "Personal chest", "Persönliche Truhe" }, new[] { "ship_karve", "Karve", "Karve" },
        new[] { "tool_cart", "Cart", "Karren" }, new[] { "piece_container_empty", "Empty", "Leer" },
        new[] { "msg_missingrequirement", "Missing requirements", "Fehlende Voraussetzungen" },
        new[] { "msg_cantopen", "You can't open this", "Das kannst du nicht öffnen" },
        new[] { "msg_stackall", "Stacked", "Gestapelt" }, new[] { "msg_inuse", "Someone else is using this", "Jemand anderes benutzt das" },
    };

    public static void Build()
    {
        // Every prefab is parented here; while this root is inactive its children are inactive in
        // the hierarchy, so the templates' components do not wake as scene objects.
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        // The order is relied on: items[0] is Wood for the chest costs and the club recipe,
        // items[2] is Resin and items[6] is Club; the Hammer is appended later as items[7].
        var items = new List<GameObject>
        {
            Item("Wood", "$item_wood", 50, 2f, 1), Item("Stone", "$item_stone", 50, 2f, 1), Item("Resin", "$item_resin", 50, 0.3f, 2),
            Item("Flint", "$item_flint", 30, 1f, 3), Item("Coins", "$item_coins", 999, 0.1f, 1),
            Item("LeatherScraps", "$item_leatherscraps", 50, 0.5f, 2), Item("Club", "$item_club", 1, 2f, 10),
        };
        var wood = items[0].GetComponent<ItemDrop>();
        // A cost of 0 gives no requirements, any other cost is that much Wood: piece_chest_wood
        // needs 10 Wood, the private chest 6, and piece_chest nothing.
        GameObject Chest(string name, string token, int w, int h, Container.PrivacySetting privacy = Container.PrivacySetting.Public, int cost = 0)
        {
            var go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Container));
            var piece = go.GetComponent<Piece>();
            piece.m_name = token;
            piece.m_resources = cost == 0 ? new Piece.Requirement[0] : new[] { new Piece.Requirement { m_resItem = wood, m_amount = cost } };
            var c = go.GetComponent<Container>();
            (c.m_name, c.m_width, c.m_height, c.m_privacy) = (token, w, h, privacy);
            return go;
        }
        // For ships and carts the Container sits on a child object named Container, not on the
        // root, which is why Chest looks it up among the children; its privacy is left at the
        // default.
        GameObject Holder(string name, Type kind, string token, int w, int h)
        {
            var go = Prefab(name, typeof(ZNetView), kind);
            var hold = new GameObject("Container");
            hold.transform.SetParent(go.transform);
            var c = hold.AddComponent<Container>();
            (c.m_name, c.m_width, c.m_height) = (token, w, h);
            return go;
        }
        GameObject Extension(string name, float distance)
        {
            var go = Prefab(name, typeof(ZNetView), typeof(StationExtension));
            go.GetComponent<StationExtension>().m_maxStationDistance = distance;
            return go;
        }
        // scene[0] and scene[2], the wood chest and the private chest, become the hammer's build
        // pieces below, so inserting entries ahead of them changes what can be built.
        var scene = new List<GameObject>
        {
            Chest("piece_chest_wood", "$piece_chestwood", 5, 2, cost: 10), Chest("piece_chest", "$piece_chest", 6, 4),
            Chest("piece_chest_private", "$piece_chestprivate", 3, 2, Container.PrivacySetting.Private, 6),
            Holder("Karve", typeof(Ship), "$ship_karve", 2, 2), Holder("Cart", typeof(Vagon), "$tool_cart", 6, 3),
            Prefab("smelter", typeof(ZNetView), typeof(Smelter)), Prefab("piece_workbench", typeof(ZNetView), typeof(CraftingStation)),
            Extension("piece_workbench_ext1", 5f), Extension("forge_ext1", 6f), Prefab("Player", typeof(ZNetView), typeof(Player)),
        };
        // The piece table lives under the prefab root but is not in the scene's prefab list; the
        // hammer and the player share this one table.
        var table = Prefab("HammerTable", typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { scene[0], scene[2] });
        var hammer = Item("Hammer", "$item_hammer", 1, 2f, 5);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        items.Add(hammer);
        // The club costs 6 Wood (items[0]) and 2 Resin (items[2]).
        var club = ScriptableObject.CreateInstance<Recipe>();
        club.name = "Recipe_Club";
        club.m_item = items[6].GetComponent<ItemDrop>();
        club.m_resources = new[] { Req(items[0], 6), Req(items[2], 2) };

        // The scene's objects, each built inactive and woken once its fields are set.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        foreach (var type in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(Game), typeof(ObjectDB), typeof(ZNetScene), typeof(MessageHud), typeof(Hud), typeof(Chat) })
            main.AddComponent(type);
        main.GetComponent<ZNet>().m_world = new global::World { m_uid = 1 };
        main.GetComponent<ZNetScene>().m_prefabs.AddRange(scene);
        main.GetComponent<ObjectDB>().m_items.AddRange(items);
        main.GetComponent<ObjectDB>().m_recipes.Add(club);
        main.SetActive(true);
        var gui = new GameObject("InventoryGui");
        gui.SetActive(false);
        gui.AddComponent<InventoryGui>();
        gui.SetActive(true);
        Language(Localization.instance.GetSelectedLanguage());

        // One world file, but a character file per player name, e.g. Tester.fch and Guest.fch.
        string world = Path.Combine(Saves, "world.db"), character = Path.Combine(Saves, Me.Name + ".fch");
        if (File.Exists(world))
        {
            // The package is read in the order Save wrote it: a count, then for each placed object
            // its name and its ZDO id, and only then the ZDOMan data.
            var pkg = new ZPackage(File.ReadAllBytes(world));
            var names = new Dictionary<uint, string>();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                string name = pkg.ReadString();
                names[pkg.ReadUInt()] = name;
            }
            ZDOMan.instance.Load(pkg);
            // The values are copied with ToList because the loop destroys ZDOs while it runs.
            // Named ZDOs get their objects back under the same name; saved Player ZDOs are
            // dropped; other ZDOs stay loaded without an object here.
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
                if (names.TryGetValue(zdo.m_uid.ID, out var name)) Placed[name] = ZNetScene.instance.CreateObject(zdo);
                else if (zdo.GetPrefab() == "Player".GetStableHashCode()) ZDOMan.instance.DestroyZDO(zdo);
        }
        // The local player is made only after the sweep above has finished, so that sweep cannot
        // remove it.
        var player = new GameObject("Player");
        player.SetActive(false);
        player.AddComponent<ZNetView>();
        Player = player.AddComponent<Player>();
        player.SetActive(true);
        Player.SetPlayerID(Me.Id, Me.Name);
        Player.m_buildPieces = table;
        Player.m_localPlayer = Player;
        // The saved character is applied only once the player exists and has its id and build
        // pieces.
        if (File.Exists(character))
        {
            Game.instance.GetPlayerProfile().m_playerData = File.ReadAllBytes(character);
            Game.instance.GetPlayerProfile().LoadPlayerData(Player);
        }
    }

    static string Saves => Path.Combine(Paths.BepInExRootPath, "saves");

    /// <summary>The game's save at quit: the world's ZDOs with the names of the objects placed, and the character.</summary>
    public static void Save()
    {
        // Save may run before any save exists, so the folder is made first.
        Directory.CreateDirectory(Saves);
        // Destroyed objects and ones without a ZNetView are left out, since each entry is stored
        // by its ZDO id.
        var named = Placed.Where(p => p.Value && p.Value.GetComponent<ZNetView>()).ToList();
        var world = new ZPackage();
        world.Write(named.Count);
        foreach (var (name, go) in named)
        {
            world.Write(name);
            world.Write(go.GetComponent<ZNetView>().GetZDO().m_uid.ID);
        }
        // ZDOMan's data follows the name table in the same package, the order in which Build reads
        // it back.
        ZDOMan.instance.Save(world);
        // The world is the server's: a peer that joined keeps only its character.
        if (!Program.Joining) File.WriteAllBytes(Path.Combine(Saves, "world.db"), world.GetArray());
        // The character is written on both peers, under the player's name.
        var profile = Game.instance.GetPlayerProfile();
        profile.SavePlayerData(Player);
        profile.Save();
        File.WriteAllBytes(Path.Combine(Saves, Me.Name + ".fch"), profile.m_savedData);
    }

    static Piece.Requirement Req(GameObject item, int amount) => new() { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };

    /// <summary>
    /// Uses the prefab root set at the start of Build, so it must not be called before that.
    /// </summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// The drop prefab points back at the item's own object, and the token is what Words
    /// translates; for example Coins stack to 999 and weigh 0.1.
    /// </summary>
    static GameObject Item(string name, string token, int stack, float weight, int value)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_maxStackSize = stack, m_weight = weight, m_value = value, m_icons = new[] { Sprite.Create(name) } };
        return go;
    }

    /// <summary>The game's own words in the language just set up (English when it has none).</summary>
    public static void Language(string language)
    {
        // Any language other than "German", including an unknown one, takes the English column;
        // each call adds every token again in the new language.
        int column = language == "German" ? 2 : 1;
        foreach (var word in Words) Localization.instance.AddWord(word[0], word[column]);
    }

    public static GameObject ItemPrefab(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name);

    /// <summary>
    /// Matches on the name of the recipe's item prefab, e.g. "Club" for Recipe_Club; the first
    /// match wins.
    /// </summary>
    public static Recipe Recipe(string item) =>
        ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == item) ?? throw new ArgumentException("no recipe for " + item);

    /// <summary>Loads an object into the world; its ZDO carries the name to the other peer.</summary>
    public static GameObject Place(GameObject prefab, string name, Vector3 at)
    {
        // A second Place under the same name replaces the entry; an object without a ZNetView gets
        // no name on a ZDO, so only this peer can find it.
        Placed[name] = UnityEngine.Object.Instantiate(prefab, at);
        Placed[name].GetComponent<ZNetView>()?.GetZDO().Set(NameKey, name);
        return Placed[name];
    }

    const string NameKey = "host.name";

    /// <summary>Whether an object of that name is here, placed by this peer or by the other one.</summary>
    public static bool Find(string name)
    {
        foreach (var (zdo, view) in ZNetScene.instance.m_instances)
            if (view && zdo.GetString(NameKey) == name) Placed[name] = view.gameObject;
        return Placed.TryGetValue(name, out var go) && go;
    }

    /// <summary>
    /// Looks on the object and its children, so ships and carts work; throws when nothing is placed
    /// under the name or it holds no container.
    /// </summary>
    public static Container Chest(string name) =>
        Find(name) && Placed[name] is var go ? go.GetComponentInChildren<Container>() ?? throw new ArgumentException(name + " has no container")
            : throw new ArgumentException("nothing placed as " + name);

    /// <summary>
    /// null or "player" means the local player's inventory; any other name goes through Chest and
    /// may throw.
    /// </summary>
    public static Inventory Inventory(string name) => name == null || name == "player" ? Player.GetInventory() : Chest(name).GetInventory();

    /// <summary>
    /// Reverse lookup by container: the cast throws for anything not a Container, and "?" comes
    /// back when no live placed object holds it.
    /// </summary>
    public static string NameOf(object chest) => Placed.FirstOrDefault(p => p.Value && p.Value.GetComponentInChildren<Container>() == (Container)chest).Key ?? "?";
}
