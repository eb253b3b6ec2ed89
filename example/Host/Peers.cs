// Two peers (../../README.md): with --server <port> the host starts the game's server on
// 127.0.0.1:<port> once loaded, with --join <port> it joins it. Frames then run on while the host
// waits for a command (a thread reads standard input), so that the other peer is answered.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Burrow.Shared;

namespace Host;

static partial class Program
{
    static int port;
    public static bool Joining;
    static readonly BlockingCollection<string> input = new();

    static void Read()
    {
        for (string line; (line = Console.ReadLine()) != null;) input.Add(line);
        input.CompleteAdding();
    }

    /// <summary>The next command; a peer runs frames until one comes.</summary>
    static string Next()
    {
        if (port == 0) return Console.ReadLine();
        string line;
        while (!input.TryTake(out line, 10))
            if (input.IsCompleted) return null;
            else if (loaded) Frame();
        return line;
    }

    /// <summary>Runs frames until done, for at most ms milliseconds; true once done.</summary>
    static bool Until(Func<bool> done, int ms)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done(); Frame())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>The server listens; a client joins it (again, after the server has gone), trying for 10 s.</summary>
    static void Connect()
    {
        if (!Joining)
        {
            ZNet.StartServer(port);
            return;
        }
        bool joined = ZNet.instance.GetPeers().Count > 0;
        for (int i = 0; i < 50 && !joined && !(joined = ZNet.Join(port)); i++) Thread.Sleep(200);
        Console.WriteLine(joined && ZNet.WaitForConnection(5) ? "joined 127.0.0.1:" + port : "! not joined");
    }

    /// <summary>Frames until the player's shared chest write has settled (at most 10 s).</summary>
    static bool Settle() => Until(() => !ChestRequester.IsPending(null, default) && !Burrow.Reach.ReachShared.Busy, 10_000);

    /// <summary>
    /// The player's writes in the chest open in the inventory window: take drags n to the player's
    /// grid, takeall is the Take all button, put drags n into the chest, move drags n to another
    /// slot of it, stackall is Place stacks.
    /// </summary>
    static void Write(string[] w)
    {
        var gui = InventoryGui.instance;
        var chest = Scene.Chest(w[1]);
        if (gui.m_currentContainer != chest) throw new InvalidOperationException(w[1] + " is not open");
        Inventory inventory = chest.GetInventory(), own = Scene.Player.GetInventory();
        switch (w[0])
        {
            case "take":
                gui.m_playerGrid.DropItem(inventory, Item(inventory, w[2]), int.Parse(w[3]), own.FindEmptySlot(false));
                break;
            case "takeall": gui.OnTakeAll(); break;
            case "put":
                gui.m_containerGrid.DropItem(own, Item(own, w[2]), int.Parse(w[3]), inventory.FindEmptySlot(true));
                break;
            case "move":
                var (from, to) = (Slot(w[2]), Slot(w[3]));
                var moved = inventory.GetItemAt(from.x, from.y) ?? throw new ArgumentException("nothing at " + w[2]);
                gui.m_containerGrid.DropItem(inventory, moved, int.Parse(w[4]), to);
                break;
            case "stackall": inventory.StackAll(own, true); break;
        }
        Console.WriteLine(Settle() ? "settled" : "! not settled");
    }

    static ItemDrop.ItemData Item(Inventory inventory, string name) =>
        inventory.GetAllItems().Find(i => i.m_dropPrefab.name == name) ?? throw new ArgumentException("no " + name);

    static Vector2i Slot(string xy) => new(int.Parse(xy.Split(',')[0]), int.Parse(xy.Split(',')[1]));
}
