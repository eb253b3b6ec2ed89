/*
 * Starts a server host and a joining client host on a free port, fills and opens a chest on the
 * server side, and has the client wait until it sees that chest; each test then runs one chest job
 * from the client. Chest compares the chest's leading rows on both peers, polling until they
 * agree, and Guest reads the client player's inventory, so every job is checked from both ends.
 * Restarts and server-side setting changes check that nothing is lost or doubled and that the
 * server's settings govern the client.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Burrow.Tests.Host.HostRun;

namespace Burrow.Tests.Host;

/// <summary>
/// Two hosts on a free port: the server's player (Tester) has a chest open with Wood 40 and Stone 10;
/// the player who joined (Guest) sees it. One test a job between the two players.
/// </summary>
public class TwoPeerTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance holds both peers' data, so every test starts empty;
    /// Dispose deletes it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "burrow-peers-" + Guid.NewGuid().ToString("N"));
    readonly HostPeer server, client;

    public TwoPeerTests()
    {
        int port = HostPeer.FreePort();
        server = new HostPeer(Path.Combine(root, "server"), "--server", port);
        // The chest is opened on the server before the client joins, so every job below runs
        // against a chest the other player holds.
        Assert.Contains("open: chest", server.Do("load", "place piece_chest_wood chest", "give Wood 40 chest", "give Stone 10 chest", "open chest"));
        client = new HostPeer(Path.Combine(root, "client"), "--join", port);
        // The constructor fails unless the client reports the chest, so no test starts before the
        // client can see it.
        Assert.Contains("chest is here", client.Do("load", "until chest"));
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
        // The folder is removed only after both peers are disposed, client first.
        Directory.Delete(root, true);
    }

    /// <summary>The inventory's rows as the peer shows them, a few frames on.</summary>
    static string[] Rows(HostPeer peer, string name) => After(peer.Do("sleep 300", "inv " + name), "inv " + name).Split('\n')[1..];

    /// <summary>The chest's first rows, the same on both peers once the change has reached them (3 s at most).</summary>
    void Chest(params string[] rows)
    {
        foreach (var peer in new[] { server, client })
        {
            string[] seen = Rows(peer, "chest");
            // Reads up to ten times, 300 ms apart (about 3 s), until the leading rows match; only
            // the first rows.Length rows are compared, so later rows may hold anything.
            for (int i = 0; i < 9 && !seen[..rows.Length].SequenceEqual(rows); i++) seen = Rows(peer, "chest");
            Assert.Equal(rows, seen[..rows.Length]);
        }
    }

    /// <summary>The Guest's second row (the first one the player's inventory fills).</summary>
    string Guest() => Rows(client, "player")[1];

    /// <summary>
    /// One empty row of eight slots, the width every inventory row shows here.
    /// </summary>
    const string Empty = "  - | - | - | - | - | - | - | -";

    [Fact]
    public void Take_LandsOnceOnBothSides()
    {
        Assert.Contains("open: chest\n> take chest Wood 5\nsettled", client.Do("open chest", "take chest Wood 5"));
        // 40 Wood less the 5 taken leaves 35 on both peers.
        Chest("  Wood 35 | Stone 10 | - | - | - | - | - | -");
        Assert.Equal("  Wood 5 | - | - | - | - | - | - | -", Guest());
    }

    [Fact]
    public void TakeAll_EmptiesTheChestIntoThePlayer()
    {
        Assert.Contains("settled", client.Do("open chest", "takeall chest"));
        Chest(Empty, Empty);
        Assert.Equal("  Wood 40 | Stone 10 | - | - | - | - | - | -", Guest());
    }

    [Fact]
    public void Put_LandsOnceOnBothSides()
    {
        Assert.Contains("settled", client.Do("give Resin 7", "open chest", "put chest Resin 4"));
        Chest("  Wood 40 | Stone 10 | Resin 4 | - | - | - | - | -");
        Assert.Equal("  Resin 3 | - | - | - | - | - | - | -", Guest());
    }

    [Fact]
    public void StackAll_PlacesOnlyWhatTheChestHolds()
    {
        Assert.Contains("settled", client.Do("give Wood 5", "give Stone 2", "give Resin 3", "open chest", "stackall chest"));
        // Only Wood and Stone are already in the chest, so they join its stacks (40 + 5, 10 + 2)
        // while Resin stays with the Guest in the slot it already had.
        Chest("  Wood 45 | Stone 12 | - | - | - | - | - | -");
        Assert.Equal("  - | - | Resin 3 | - | - | - | - | -", Guest());
    }

    [Fact]
    public void Move_SplitsAStackWithinTheChest()
    {
        // Moves 15 of the 40 Wood from column 0, row 0 to column 3, row 1 as a new stack, leaving
        // 25.
        Assert.Contains("settled", client.Do("open chest", "move chest 0,0 3,1 15"));
        Chest("  Wood 25 | Stone 10 | - | - | - | - | - | -", "  - | - | - | Wood 15 | - | - | - | -");
        Assert.Equal(Empty, Guest());
    }

    [Fact]
    public void Restarts_BetweenTheSteps_LoseAndDoubleNothing()
    {
        // The client restarts right after the take; the 5 Wood must stay with the Guest and not
        // return to the chest.
        client.Do("open chest", "take chest Wood 5");
        client.Restart();
        Assert.Contains("chest is here", client.Do("load", "until chest"));
        Chest("  Wood 35 | Stone 10 | - | - | - | - | - | -");
        Assert.Equal("  Wood 5 | - | - | - | - | - | - | -", Guest());
        // The 2 Wood put lands as a new stack in the third slot; after the server restarts and the
        // client joins again, the Guest must show 5 − 2 = 3.
        client.Do("open chest", "put chest Wood 2");
        server.Restart();
        Assert.Contains("open: chest", server.Do("load", "open chest"));
        Assert.Contains("chest is here", client.Do("join", "until chest"));
        Chest("  Wood 35 | Stone 10 | Wood 2 | - | - | - | - | -");
        Assert.Equal("  Wood 3 | - | - | - | - | - | - | -", Guest());
        // Taking everything brings the Guest to 35 + 2 + 3 = 40 Wood and 10 Stone, the chest's
        // starting stock, so nothing was lost or doubled.
        Assert.Contains("settled", client.Do("open chest", "takeall chest"));
        Chest(Empty);
        Assert.Equal("  Wood 40 | Stone 10 | - | - | - | - | - | -", Guest());
    }

    [Fact]
    public void Craft_IsPaidFromTheChestTheOtherOwns()
    {
        server.Do("give Resin 5 chest");
        // The Guest's 2 Wood and 4 from the chest make the 6 Wood, and the chest's Resin drops
        // from 5 to 3, even though the server's player holds that chest.
        Assert.Contains("crafted Club", client.Do("sleep 500", "give Wood 2", "craft Club"));
        Chest("  Wood 36 | Stone 10 | Resin 3 | - | - | - | - | -");
        Assert.Equal("  Club 1 | - | - | - | - | - | - | -", Guest());
    }

    [Fact]
    public void HeldChest_RefusesNativeWritesAndOpensAsTheSettingsSay()
    {
        // The server's player holds the chest, so the feed key and the cap take are both refused
        // while the client still opens it.
        string output = client.Do("set 2. Stow/Feed Source Key = LeftAlt+J", "open chest", "key LeftAlt+J", "cap take chest Wood", "close");
        Assert.Contains("open: chest\n> key LeftAlt+J\n[Burrow] Result: Another player holds this chest right now.", output);
        Assert.Contains("take Wood: 3 (unavailable)", output);
        // Multi-User Chests is the player's own setting; Shared Chests and the flag come from the server.
        Assert.Contains("Someone else is using this\nnot open", client.Do("set 0. Containers/Multi-User Chests = false", "open chest"));
        // With Shared Chests set to Full on the server the client may open the chest again, and
        // marking it MUC_Ignore on the server refuses it once more.
        server.Do("set 0. Containers/Shared Chests = Full");
        Assert.Contains("> open chest\nopen: chest", client.Do("sleep 500", "open chest", "close"));
        server.Do("mark chest MUC_Ignore");
        Assert.Contains("Someone else is using this\nnot open", client.Do("sleep 500", "open chest"));
        Chest("  Wood 40 | Stone 10 | - | - | - | - | - | -");
    }

    [Fact]
    public void SyncedSetting_ChangedOnTheServerReachesTheClient()
    {
        server.Do("set 7. Shared Chests/Transfer Radius = 12");
        Assert.Contains("Transfer Radius = 12\n", client.Do("sleep 500", "get 7. Shared Chests/Transfer Radius"));
        // The client's own attempt to set 20 still shows 12, the server's value.
        Assert.Contains("> set 7. Shared Chests/Transfer Radius = 20\n7. Shared Chests/Transfer Radius = 12", client.Do("set 7. Shared Chests/Transfer Radius = 20"));
    }
}
