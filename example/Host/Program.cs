// The start: a console that does the host's part for Burrow and no more (../../README.md). It lays out
// the BepInEx root in the folder named on its command line, starts the Crucible stand-in, puts
// Burrow.Plugin on a GameObject, runs frames, builds a small world with the game stand-in, and reads
// commands from standard input, one a line, each the game call that a player's action makes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Contracts;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Host;

/// <summary>The game thread's context: what other threads post runs at the next frame.</summary>
sealed class FrameContext : SynchronizationContext
{
    /// <summary>
    /// Posts from any thread are queued here and run only when Pump is called on the main thread.
    /// Code that continues after an await therefore resumes inside a frame.
    /// </summary>
    readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new();
    public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
    /// <summary>
    /// Drains until the queue is empty, so callbacks posted while it runs also run in the same
    /// pump.
    /// </summary>
    public void Pump()
    {
        while (posted.TryDequeue(out var post)) post.Item1(post.Item2);
    }
}

static partial class Program
{
    /// <summary>
    /// Each frame advances the engine by 0.02 s, so 50 frames make one second of game time.
    /// </summary>
    const float FrameSeconds = 0.02f;
    static readonly FrameContext context = new();
    /// <summary>
    /// crucible decides whether the next load starts the registry. loaded blocks a second load and
    /// lets Quit run only once.
    /// </summary>
    static bool crucible = true, loaded;
    static GameObject manager;
    static Burrow.Plugin plugin;

    static int Main(string[] args)
    {
        // Accepts one argument, or three where the second is --server or --join and the third
        // parses into port. "root --join 7777" sets port 7777 and Joining; anything else prints
        // the usage and exits with 2.
        if (args.Length != 1 && (args.Length != 3 || args[1] is not ("--server" or "--join") || !int.TryParse(args[2], out port)))
        {
            Console.Error.WriteLine("usage: Host <BepInEx root folder> [--server <port> | --join <port>] < commands");
            return 2;
        }
        Joining = args.Length == 3 && args[1] == "--join";
        Paths.SetRoot(args[0]);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Set before any engine or plug-in code runs, so their posted continuations reach
        // FrameContext.
        SynchronizationContext.SetSynchronizationContext(context);
        // A server or single host uses id 1. A joining host draws from 2 upward, so its id never
        // equals the server's.
        new ZDOMan(Joining ? Random.Shared.NextInt64(2, long.MaxValue) : 1);
        if (port != 0) new Thread(Read) { IsBackground = true }.Start();
        for (string line; (line = Next()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            // Each command is echoed before it runs, so output can be read against input. Lines
            // starting with '#' are echoed as they are and then skipped.
            Console.WriteLine(line.StartsWith('#') ? line : "> " + line);
            if (line.StartsWith('#')) continue;
            try
            {
                // Run returns false only for quit, which has already called Quit, so Main returns
                // without calling it again.
                if (!Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line)) return 0;
            }
            catch (Exception e)
            {
                // A bad command (or a failure it reaches) is reported, and the host goes on.
                Console.WriteLine("! " + e.Message);
            }
        }
        Quit();
        return 0;
    }

    /// <summary>
    /// Posted callbacks run before the engine step, so work queued since the last frame is done
    /// before the engine advances.
    /// </summary>
    static void Frame()
    {
        context.Pump();
        EngineLoop.Frame(FrameSeconds);
    }

    /// <summary>
    /// Drops the first words and rejoins the rest with single spaces. For "set 1. Reach/Enabled =
    /// false" and 1, it gives "1. Reach/Enabled = false".
    /// </summary>
    static string Rest(string line, int words) => string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(words));

    /// <summary>
    /// Needs three numbers starting at index i, otherwise it gives (2, 0, 0). "place Chest c1 5 0
    /// 3" gives (5, 0, 3), while "place Chest c1" uses the default.
    /// </summary>
    static Vector3 At(string[] w, int i) =>
        w.Length >= i + 3 ? new Vector3(float.Parse(w[i]), float.Parse(w[i + 1]), float.Parse(w[i + 2])) : new Vector3(2, 0, 0);

    static bool Run(string[] w, string line)
    {
        switch (w[0])
        {
            case "addon":
                // Lists a plugin under the GUID in w[1], named by the rest of the line, so lookups
                // of loaded add-ons find it.
                Chainloader.PluginInfos[w[1]] = new PluginInfo(new BepInPlugin(w[1], Rest(line, 2), "1.0.0"));
                break;
            // Affects only the next load, which sets crucible back to true.
            case "nocrucible": crucible = false; break;
            case "oldconfig":
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Burrow.Plugin.PluginGuid + ".cfg"), OldConfig);
                Console.WriteLine("wrote an old config: " + string.Join(", ", OldConfig.Split('\n').Where(l => l.Contains('='))));
                break;
            case "load": Load(); break;
            case "frames":
                for (int i = int.Parse(w[1]); i > 0; i--) Frame();
                break;
            case "session":
                Crucible.Plugin.Session.SessionId = w[1];
                break;
            case "place":
                Scene.Place(ZNetScene.instance.GetPrefab(w[1]) ?? throw new ArgumentException("no prefab " + w[1]), w[2], At(w, 3));
                break;
            case "build": Build(w); break;
            case "list": List(w.Skip(1).ToArray()); break;
            case "give":
                var given = Scene.Inventory(w.Length > 3 ? w[3] : null).AddItem(w[1], int.Parse(w[2]), 1, 0, 0, "");
                Console.WriteLine(given != null ? "given" : "not given");
                break;
            case "remove":
                Scene.Inventory(w.Length > 3 ? w[3] : null).RemoveItem(Token(w[1]), int.Parse(w[2]));
                break;
            case "inv": Show(w.Length > 1 ? w[1] : "player"); break;
            case "hover":
                Scene.Player.m_hovering = w[1] == "none" ? null : Scene.Chest(w[1]).gameObject;
                break;
            // A frame runs first so the HUD reflects the current hover before the panel is read.
            case "preview": Frame(); Preview(); break;
            case "open":
                Scene.Player.Interact(Scene.Chest(w[1]).gameObject, false, false);
                Console.WriteLine(InventoryGui.IsVisible() ? "open: " + Scene.NameOf(InventoryGui.instance.m_currentContainer) : "not open");
                break;
            case "close": InventoryGui.instance.Hide(); break;
            case "pick":
                var picked = Item(Scene.Player.GetInventory(), w[1]);
                // The printed result depends on m_dragItem after the call: holding if an item is
                // on the cursor, put down if not.
                InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, picked, picked.m_gridPos, InventoryGrid.Modifier.Select);
                Console.WriteLine(InventoryGui.instance.m_dragItem != null ? "holding " + w[1] : "put down " + w[1]);
                break;
            case "craft": Craft(w[1]); break;
            case "drop":
                var player = Scene.Player;
                Console.WriteLine(player.DropItem(player.GetInventory(), Item(player.GetInventory(), w[1]), int.Parse(w[2])) ? "dropped " + w[1] : "not dropped");
                Frame();
                break;
            case "piles":
                Console.WriteLine("piles: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                    .Where(d => Vector3.Distance(d.transform.position, Scene.Player.transform.position) <= 10)
                    .Select(d => d.m_itemData.m_dropPrefab.name + " " + d.m_itemData.m_stack)));
                break;
            case "packpanel":
                // Each call makes a new object with the layout add-on's component. w[1] is the key
                // stack, and w[2], if given, the key items; otherwise they are empty.
                new GameObject("PackPanel").AddComponent<PackPanel>().Lay(int.Parse(w[1]), w.Length > 2 ? w[2] : "");
                Console.WriteLine("PackPanel lays out the inventory");
                break;
            case "stackall":
                // When this host owns the chest, StackAll runs on its inventory here and prints
                // the count. Otherwise the words go to Write, as take and put do.
                if (Scene.Chest(w[1]).m_nview.IsOwner())
                    Console.WriteLine("stacks placed: " + Scene.Chest(w[1]).GetInventory().StackAll(Scene.Player.GetInventory(), true));
                else Write(w);
                break;
            case "take": case "takeall": case "put": case "move": Write(w); break;
            case "join": Connect(); break;
            case "until": Console.WriteLine(Until(() => Scene.Find(w[1]), 10_000) ? w[1] + " is here" : "! no " + w[1]); break;
            case "sleep": Until(() => false, int.Parse(w[1])); break;
            case "mark": Scene.Chest(w[1]).m_nview.GetZDO().Set(w[2], true); break;
            case "key":
                // KeyCode names split at '+' are parsed without regard to case. "key leftalt+r"
                // holds LeftAlt and R together for exactly one frame.
                var keys = w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                foreach (var key in keys) Input.SetKey(key, true);
                Frame();
                foreach (var key in keys) Input.SetKey(key, false);
                break;
            case "set": Set(Rest(line, 1)); break;
            case "get":
                var got = Entry(Rest(line, 1));
                Console.WriteLine($"{got.Definition.Section}/{got.Definition.Key} = {got.GetSerializedValue()}");
                break;
            case "edit": Edit(Rest(line, 1)); break;
            case "file": ShowFile(w[1]); break;
            case "lang":
                Localization.instance.SetupLanguage(w[1]);
                Scene.Language(w[1]);
                Console.WriteLine("language: " + Localization.instance.GetSelectedLanguage());
                break;
            case "patches": Patches(); break;
            case "cap": Cap(w, line); break;
            case "quit": Quit(); return false;
            default: throw new ArgumentException("unknown command " + w[0]);
        }
        return true;
    }

    /// <summary>
    /// BepInEx's part: the plug-in on its manager object (Awake); once it has loaded, the game's scene
    /// and a first frame (Start). A refused load leaves no scene, and "load" may be given again.
    /// </summary>
    static void Load()
    {
        if (loaded) throw new InvalidOperationException("already loaded");
        // The game has its localization before any add-on loads.
        _ = Localization.instance;
        // Starting the registry before the plug-in is added means it can find the registry ready
        // in Awake, unless nocrucible asked to skip it once.
        if (crucible) Crucible.Plugin.Start();
        crucible = true;
        Console.WriteLine("crucible ready: " + Crucible.Plugin.IsReady);
        manager = new GameObject("BepInEx_Manager");
        try
        {
            // Awake runs inside AddComponent, so a plug-in that refuses to load throws here.
            plugin = manager.AddComponent<Burrow.Plugin>();
        }
        catch (Exception e)
        {
            UnityEngine.Object.Destroy(manager);
            // The patch count shows what patching remains after the refusal. loaded stays false,
            // so load can be given again.
            Console.WriteLine("load refused: " + e.Message + " Patched methods: " + PatchedCount());
            return;
        }
        // Offered lists only ids whose provider is owned by the plug-in's GUID, and nothing when
        // the registry is not ready.
        Console.WriteLine("loaded; patched methods: " + PatchedCount() + "; Burrow offers: " + string.Join(", ", Offered()));
        // The scene and the prefabs-registered event come after the plug-in exists, so its
        // handlers are in place when prefabs are announced.
        Scene.Build();
        Jotunn.Managers.PrefabManager.RaisePrefabsRegistered();
        Frame();
        loaded = true;
        if (port != 0) Connect();
    }

    static void Quit()
    {
        // Does nothing when not loaded, so quit after a refused load, or a second quit, prints
        // nothing.
        if (!loaded) return;
        loaded = false;
        Scene.Save();
        if (manager) UnityEngine.Object.Destroy(manager);
        // Printed after the destroy, so the counts show what the plug-in left in place.
        Console.WriteLine("quit; patched methods: " + PatchedCount() + "; Burrow offers: " + Offered().Count());
    }

    /// <summary>
    /// Written in the config file format: two Reach hotkeys and three Stow entries, including Trash
    /// Uses Salvage = false. A load after oldconfig shows what happens to each stored value.
    /// </summary>
    const string OldConfig = "[1. Reach]\nPull Modifier = LeftAlt\nToggle Key = LeftAlt + R\n\n[2. Stow]\nFavorite Item Key = F\n" +
        "Sort Container Key = U\nTrash Uses Salvage = false\n";

    /// <summary>
    /// The shared m_name of the item's prefab is the token that CountItems and RemoveItem match on,
    /// rather than the prefab name.
    /// </summary>
    static string Token(string item) => Scene.ItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    static void Build(string[] w)
    {
        var piece = Scene.Player.m_buildPieces.m_pieces.FirstOrDefault(p => p.name == w[1]) ?? throw new ArgumentException("no piece " + w[1]);
        // The pieces present before and after placement are compared, so the new piece is found
        // even though TryPlacePiece only returns a bool.
        var before = UnityEngine.Object.FindObjectsOfType<Piece>();
        Scene.Player.m_placementPoint = At(w, 3);
        bool placed = Scene.Player.TryPlacePiece(piece.GetComponent<Piece>());
        var built = UnityEngine.Object.FindObjectsOfType<Piece>().Except(before).FirstOrDefault();
        if (built) Scene.Placed[w[2]] = built.gameObject;
        Console.WriteLine(placed && built ? "built " + w[2] : "not built");
    }

    static void Craft(string item)
    {
        var gui = InventoryGui.instance;
        var inventory = Scene.Player.GetInventory();
        // Counted by token before and after crafting; "crafted" is printed only if the count rose.
        int before = inventory.CountItems(Token(item));
        gui.m_craftRecipe = Scene.Recipe(item);
        gui.DoCrafting(Scene.Player);
        Frame();
        if (port != 0) Settle();
        Console.WriteLine(inventory.CountItems(Token(item)) > before ? "crafted " + item : "not crafted");
    }

    static void List(string[] names)
    {
        // Entries whose object was destroyed fail Unity's bool check and are skipped. With no
        // names given, every entry is listed.
        foreach (var (name, go) in Scene.Placed.Where(p => p.Value && (names.Length == 0 || names.Contains(p.Key))))
        {
            var c = go.GetComponentInChildren<Container>();
            var ext = go.GetComponent<StationExtension>();
            // Size is printed only for objects with a container, and reach only for a
            // StationExtension, with at most one decimal: 2.5 m prints as 2.5, 3.0 m as 3.
            Console.WriteLine($"{name}: {Utils.GetPrefabName(go)}" + (c ? $" {c.GetInventory().GetWidth()}x{c.GetInventory().GetHeight()}" : "") +
                (ext ? $" reaches {ext.m_maxStationDistance:0.#} m" : ""));
        }
    }

    /// <summary>The inventory grid, row by row: each cell's item and count, "-" when empty.</summary>
    static void Show(string name)
    {
        var inventory = Scene.Inventory(name);
        Console.WriteLine($"{name} {inventory.GetWidth()}x{inventory.GetHeight()}:");
        for (int y = 0; y < inventory.GetHeight(); y++)
            Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, inventory.GetWidth()).Select(x =>
                inventory.GetItemAt(x, y) is { } item ? item.m_dropPrefab.name + " " + item.m_stack : "-")));
    }

    /// <summary>The chest preview panel's texts as the HUD shows them.</summary>
    static void Preview()
    {
        var panel = Hud.instance.m_rootObject.transform.Find("Burrow_ChestPreview");
        // An inactive panel counts as no preview, since the object can exist while hidden.
        if (panel == null || !panel.gameObject.activeInHierarchy)
        {
            Console.WriteLine("preview: none");
            return;
        }
        var texts = panel.GetComponentsInChildren<TMP_Text>();
        int icons = panel.GetComponentsInChildren<UnityEngine.UI.Image>().Count(i => i.name == "Icon");
        Console.WriteLine($"preview: {texts.First(t => t.name == "Title").text} ({icons} icons)");
        // Label texts come first, then the More text, each printed only when not empty. First
        // throws if the Title or More text is absent.
        foreach (var text in texts.Where(t => t.name == "Label").Append(texts.First(t => t.name == "More")).Where(t => t.text.Length > 0))
            Console.WriteLine("  | " + text.text);
    }

    static ConfigEntryBase Entry(string id)
    {
        // Splits at the first '/', so the section cannot contain '/' but the key can. "1. Reach /
        // Enabled" trims to section "1. Reach" and key "Enabled".
        int slash = id.IndexOf('/');
        var definition = new ConfigDefinition(id[..slash].Trim(), id[(slash + 1)..].Trim());
        // Reads the plug-in's own ConfigFile and throws before load, or for a definition it never
        // bound.
        return (plugin ?? throw new InvalidOperationException("Burrow is not loaded")).Config.ContainsKey(definition)
            ? plugin.Config[definition] : throw new ArgumentException("no setting " + id);
    }

    /// <summary>"Section/Key = value", as the player sets it in the configuration manager.</summary>
    static void Set(string text)
    {
        int equals = text.IndexOf(" = ", StringComparison.Ordinal);
        var entry = Entry(text[..equals]);
        // The text is parsed for the entry's type, and a ranged entry clamps it. "7. Shared
        // Chests/Transfer Radius = 80" reads back as 50.
        entry.SetSerializedValue(text[(equals + 3)..].Trim());
        Console.WriteLine($"{entry.Definition.Section}/{entry.Definition.Key} = {entry.GetSerializedValue()}");
    }

    /// <summary>
    /// Changes a line of a file on disk, as the player edits it, then runs frames until the
    /// plug-in's watcher has read it again: "Section/Key = value" in the config file, or
    /// "prefab: size" in the container-size file.
    /// </summary>
    static void Edit(string text)
    {
        int equals = text.IndexOf(" = ", StringComparison.Ordinal);
        Func<bool> read;
        if (equals > 0)
        {
            var entry = Entry(text[..equals]);
            // The value is parsed to the entry's type and written back in its canonical form, so
            // the file line and the compared value agree with what the plug-in reads.
            var value = TomlTypeConverter.ConvertToValue(text[(equals + 3)..].Trim(), entry.SettingType);
            var lines = System.IO.File.ReadAllLines(entry.ConfigFile.ConfigFilePath).ToList();
            int section = lines.IndexOf("[" + entry.Definition.Section + "]");
            // The key search starts at the section header, so the first matching line after it is
            // replaced. A missing section or key leaves an index of -1, and the lookup or
            // assignment throws.
            int at = lines.FindIndex(section, l => l.StartsWith(entry.Definition.Key + " = ", StringComparison.Ordinal));
            lines[at] = entry.Definition.Key + " = " + TomlTypeConverter.ConvertToString(value, entry.SettingType);
            System.IO.File.WriteAllLines(entry.ConfigFile.ConfigFilePath, lines);
            // Done when the live entry's boxed value equals the written value, which happens once
            // the file has been read again.
            read = () => Equals(entry.BoxedValue, value);
        }
        else
        {
            var sizes = Burrow.Capacity.CapacityModule.Set;
            string key = text[..text.IndexOf(':')].Trim();
            // Starts from the text the plug-in holds, or the default text when it has none. Any
            // line for the same prefab is removed and the given line appended last, so "chest_a:
            // ..." replaces an earlier "chest_a:" line.
            var lines = (sizes.Text ?? Burrow.Capacity.ContainerSizeFile.DefaultText).TrimEnd('\n').Split('\n')
                .Where(l => !l.StartsWith(key + ":", StringComparison.Ordinal)).Append(text.Trim());
            string written = string.Join("\n", lines) + "\n";
            System.IO.File.WriteAllText(SizesPath, written);
            // Done only when the plug-in's text equals exactly what was written, trailing newline
            // included.
            read = () => sizes.Text == written;
        }
        Console.WriteLine(Until(read, 10_000) ? "read again by the plug-in" : "! the plug-in did not read the change");
    }

    static string SizesPath => Path.Combine(Paths.ConfigPath, Burrow.Plugin.PluginGuid + ".containers.yml");

    /// <summary>The config file's settings (its comments left out), or the container-size file.</summary>
    static void ShowFile(string which)
    {
        string path = which == "sizes" ? SizesPath : Path.Combine(Paths.ConfigPath, Burrow.Plugin.PluginGuid + ".cfg");
        // Config lines starting with '#' are hidden, while the sizes file keeps them. Blank lines
        // are skipped in both.
        foreach (var l in System.IO.File.ReadAllLines(path).Where(l => l.Length > 0 && (which == "sizes" || !l.StartsWith('#'))))
            Console.WriteLine("  " + l);
    }

    /// <summary>
    /// Counts patched methods that have at least one patch owner, from any add-on.
    /// </summary>
    static int PatchedCount() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0);

    /// <summary>Every patched method with the classes that patch it.</summary>
    static void Patches()
    {
        var classes = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            var info = Harmony.GetPatchInfo(m);
            // Only patches owned by the plug-in's GUID count, and the Guard class is left out.
            // Nested class names print with '.' in place of '+'.
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Where(p => p.owner == Burrow.Plugin.PluginGuid && p.PatchMethod.DeclaringType != typeof(ZalraRia.Burrow.Embedded.PatchGuard.Guard))
                .Select(p => p.PatchMethod.DeclaringType.FullName.Replace('+', '.'));
        }).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        Console.WriteLine($"patched methods: {PatchedCount()}; patch classes: {classes.Count}");
        foreach (var name in classes) Console.WriteLine("  " + name);
    }

    /// <summary>Runs frames until the task is done.</summary>
    static T Await<T>(Task<T> task)
    {
        // The first check waits 0 ms without a frame, so a finished task returns at once. After
        // that, each frame is followed by a 5 ms wait, for up to 3000 frames, which is 60 s of
        // game time.
        for (int i = 0; !task.Wait(i == 0 ? 0 : 5); i++)
        {
            if (i == 3000) throw new InvalidOperationException("no answer after 3000 frames");
            // Frames run the continuations posted to the context, so waiting alone would not
            // finish such a task.
            Frame();
        }
        return task.Result;
    }
}

/// <summary>
/// A layout add-on as the chainloader loads it: its component, listed under its GUID, with the config
/// entries Burrow reads (inventory layout on, a key stack and key items), and nothing more.
/// </summary>
[BepInPlugin(Burrow.Core.PackPanelLink.Guid, "PackPanel", "1.0.0")]
sealed class PackPanel : BaseUnityPlugin
{
    public void Lay(int keyStack, string keyItems)
    {
        // Bind returns an existing entry with its stored value, so Value is set afterwards to
        // force the given value even on a second call.
        Config.Bind("1. Inventory", "Enabled", true).Value = true;
        Config.Bind(Burrow.Core.PackPanelLink.KeySection, "Key Stack", keyStack).Value = keyStack;
        Config.Bind(Burrow.Core.PackPanelLink.KeySection, "Key Items", keyItems).Value = keyItems;
    }
}
