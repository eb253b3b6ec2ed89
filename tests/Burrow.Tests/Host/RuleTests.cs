/*
 * Drives a fresh example host through a script of console commands for each test and checks the
 * rules in its printed transcript: container sizes and resizing, the capacity switch, the chest
 * preview, which chests reach may draw from, inventory auto sort, reservations, taking from chests
 * and feed sources. Every assertion matches text in one joined string, so the echoed "> command"
 * lines, status messages and their order are what each test pins.
 */
using Xunit;
using static Burrow.Tests.Host.HostRun;

namespace Burrow.Tests.Host;

/// <summary>The rules and error paths the jobs rest on, through the example host.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a new host on every call and disposes it before returning, so no test sees another's
    /// chests, settings or keys; the result is everything the host printed for these commands.
    /// </summary>
    static string Run(params string[] commands)
    {
        using var host = new HostRun();
        return host.Run(commands);
    }

    [Fact]
    public void SizeFile_SkipsAnEntryThatIsNoSize()
    {
        // 'huge' is not a size, so the host warns and skips the entry, and the chest keeps its
        // 6x4.
        string output = Run("load", "place piece_chest big", "edit piece_chest: huge", "list big");
        Assert.Contains("[Warning:Burrow] Container sizes: piece_chest skipped: 'huge' is not a size", output);
        Assert.Contains("big: piece_chest 6x4", output);
    }

    [Fact]
    public void Resize_NeverLeavesItemsOutsideTheGrid()
    {
        // Three items fill three slots, so a requested 1x1 grid is widened to 3x1 rather than left
        // with items outside it.
        string output = Run("load", "place piece_chest big", "give Wood 1 big", "give Stone 1 big", "give Resin 1 big", "edit piece_chest: 1x1", "list big");
        Assert.Contains("big: piece_chest 3x1", output);
    }

    [Fact]
    public void Capacity_OffPutsVanillaSizesBack()
    {
        // With the capacity section off, the wood chest is back at 5x2.
        string output = Run("load", "place piece_chest_wood chest", "set 5. Capacity/Enabled = false", "list chest");
        Assert.Contains("chest: piece_chest_wood 5x2", output);
    }

    [Fact]
    public void Preview_SortsAndCombinesAsSet()
    {
        // Big is 6x4, so 24 slots; Wood 60 fills a 50 and a 10 stack and Coins one more, hence
        // 3/24. Sorted by name descending, Wood comes before Coins; combined, both Wood stacks
        // show as one x60 icon, and uncombined as two.
        string output = Run("load", "place piece_chest big", "give Wood 60 big", "give Coins 1 big", "set 5a. Chest Preview/Sort By = Name",
            "set 5a. Chest Preview/Sort Descending = true", "hover big", "preview", "set 5a. Chest Preview/Combine Stacks = false", "preview");
        Assert.Contains("preview: Reinforced chest  3/24 (2 icons)\n  | Wood x60\n  | Coins\n", output);
        Assert.Contains("(3 icons)\n  | Wood x50\n  | Wood x10\n  | Coins\n", output);
    }

    [Fact]
    public void Reach_PassesOverFarAndForeignPrivateChests()
    {
        // far sits 60 units off and theirs is a private chest this player did not build, so
        // neither counts: the preview is empty and the Club cannot be paid.
        string output = Run("load", "place piece_chest_wood far 60 0 0", "place piece_chest_private theirs", "give Wood 9 far", "give Resin 9 far",
            "give Wood 9 theirs", "give Resin 9 theirs", "hover theirs", "preview", "craft Club");
        Assert.Contains("> preview\npreview: none", output);
        Assert.Contains("> craft Club\nnot crafted", output);
    }

    [Fact]
    public void Reach_UsesTheOwnPrivateChestWhilePlayerChestsAreOn()
    {
        // The first Club is paid from the player's own private chest; once Player Chests is off,
        // the refilled chest is out of reach and the second craft fails.
        string output = Run("load", "give Wood 6", "build piece_chest_private mine", "give Wood 6 mine", "give Resin 2 mine", "craft Club",
            "set 0. Containers/Player Chests = false", "give Wood 6 mine", "give Resin 2 mine", "craft Club");
        Assert.Contains("> craft Club\n[Burrow] Status: Wood taken from the containers in reach.\n[Burrow] Status: Resin taken from the containers in reach.\ncrafted Club", output);
        Assert.EndsWith("> craft Club\nnot crafted\nquit; patched methods: 0; Burrow offers: 0\n", output);
    }

    [Fact]
    public void Reach_ToggleKeyAndSettingTurnItOff()
    {
        // The first R press turns reach off for this player and the second turns it back on; the
        // setting then turns it off without the key.
        string output = Run("load", "place piece_chest_wood chest", "give Wood 20 chest", "give Resin 6 chest", "set 1. Reach/Toggle Key = R",
            "key R", "craft Club", "key R", "craft Club", "set 1. Reach/Enabled = false", "craft Club");
        Assert.Contains("[Burrow] Status: Reach is off for you.\n> craft Club\n[hud:Center] Missing requirements\nnot crafted", output);
        Assert.Contains("[Burrow] Status: Reach is on for you.\n> craft Club\n[Burrow] Status: Wood", output);
        Assert.EndsWith("[hud:Center] Missing requirements\nnot crafted\nquit; patched methods: 0; Burrow offers: 0\n", output);
    }

    [Fact]
    public void AutoSort_InventoryKeepsTheTopRowAndFavourites()
    {
        string output = Run("load", "place piece_chest_wood chest", "give Wood 3", "give Stone 2", "give Coins 4", "give Flint 1",
            "set 2. Stow/Favorite Item Key = F", "open chest", "pick Wood", "key F", "pick Wood", "close",
            "set 2. Stow/Auto Sort Inventory = true", "open chest", "inv");
        // Slicing from the last "> open chest" keeps only the listing taken after auto sort was
        // turned on; rows[1] is the top row and rows[2] the next.
        string[] rows = After(output[output.LastIndexOf("> open chest")..], "inv").Split('\n');
        // Wood was favourited with F and stays first; the rest follow by name: Coins, Flint,
        // Stone.
        Assert.StartsWith("  Wood 3 | Coins 4 | Flint 1 | Stone 2 | -", rows[2]);
        Assert.Equal("  - | - | - | - | - | - | - | -", rows[1]);
    }

    [Fact]
    public void Reservation_RefusesShortStockChangedCostsAndUnknownIds()
    {
        // With 3 Wood held, r1 asks 9 and is rejected for stock, r2 asks 2 and is reserved, r2
        // asked again with 3 no longer matches its recorded cost, and r9 was never reserved.
        string output = Run("load", "session s", "give Wood 3", "cap reserve r1 Wood=9", "cap reserve r2 Wood=2", "cap reserve r2 Wood=3",
            "cap commit r9");
        Assert.Contains("reason=insufficient_stock", output);
        Assert.Contains("reserve r1: Rejected\n> cap reserve r2 Wood=2\nreserve r2: Reserved", output);
        Assert.Contains("reason=fingerprint_mismatch", output);
        Assert.Contains("! no reservation r9", output);
    }

    [Fact]
    public void Reservation_HoldsItsChestAgainstWritesUntilCommitted()
    {
        // While r1 holds Wood from the chest, a write into it is refused; after the commit the
        // same give succeeds.
        string output = Run("load", "place piece_chest_wood chest", "give Wood 5 chest", "cap reserve r1 Wood=2", "give Stone 1 chest",
            "cap commit r1", "give Stone 1 chest");
        Assert.Contains("> give Stone 1 chest\nnot given\n> cap commit r1\ncommit r1: Committed\n> give Stone 1 chest\ngiven", output);
    }

    [Fact]
    public void ChestTake_RefusesFarChestsAndHeldPlayers()
    {
        // The far chest is reported unavailable and, with the player held, the near one busy or
        // held; the listing shows its Flint untouched.
        string output = Run("load", "place piece_chest_wood far 60 0 0", "place piece_chest_wood chest", "give Flint 1 far", "give Flint 1 chest",
            "cap take far Flint", "cap hold player on", "cap take chest Flint", "cap items");
        Assert.Contains("take Flint: 3 (unavailable)\n> cap hold", output);
        Assert.Contains("take Flint: 1 (busy or held)", output);
        Assert.Contains("chest items: chest Flint 1\n", output);
    }

    [Fact]
    public void FeedSource_NeedsAnOpenChestThatIsNotPrivate()
    {
        // The first J press has no open chest; on the player's own private chest both the key and
        // the cap call refuse it, and the favourites list stays empty.
        string output = Run("load", "give Wood 6", "build piece_chest_private mine", "set 2. Stow/Feed Source Key = J", "key J",
            "open mine", "key J", "cap feed mine", "cap favourites");
        Assert.Contains("> key J\n[Burrow] Result: Open a container first.", output);
        Assert.Contains("[Burrow] Result: A private chest cannot be a feed source.\n> cap feed mine\nfeed source mine: False", output);
        Assert.Contains("favourites: \n", output);
    }
}
