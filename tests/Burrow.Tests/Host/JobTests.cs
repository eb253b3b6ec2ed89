/*
 * Runs the plug-in end to end through the example host. Each test feeds a scripted command list to
 * HostRun, gets back one transcript of echoed commands, log lines and replies, and checks
 * fragments of it. The fragments cover loading, the config and size files, chest preview, slot
 * order, stacks, station reach, crafting and building from chests, and sorting. They also cover
 * favourites, inventory holds, journalled reservations across sessions, offered capabilities,
 * step-aside notices and the one-time config upgrade.
 */
using Xunit;
using static Burrow.Tests.Host.HostRun;

namespace Burrow.Tests.Host;

/// <summary>One test a job, each driving the plug-in through the example host as a player would.</summary>
public class JobTests
{
    [Fact]
    public void Load_RegistersBindsPatchesAndQuitUndoesIt()
    {
        using var host = new HostRun();
        // The transcript must show the load banner, the full list of offered capabilities, every
        // config section in the written file and a sample of patch classes; quit must leave no
        // patched methods and no offers.
        string output = host.Run("load", "file config", "patches", "quit");
        Assert.Contains("[Info:Burrow] Burrow 0.3.30 | Hoard | miteRen | storage modules loaded", output);
        Assert.Contains("Burrow offers: cyribex.resources.async, cyribex.burrow.inventory_hold, cyribex.storage.chest_items, " +
            "cyribex.storage.chest_take, cyribex.items.favorites, cyribex.containers.feed_source, cyribex.feature_owner.stow_row, " +
            "cyribex.feature_owner.stacks", output);
        // Only the text after the "file config" command is searched, so the section names must
        // come from the printed file.
        foreach (string section in new[] { "[0. Containers]", "[1. Reach]", "[2. Stow]", "[5. Capacity]", "[5a. Chest Preview]", "[6. Stacks]", "[7. Shared Chests]", "[8. Shared Materials]", "[General]" })
            Assert.Contains(section, After(output, "file config"));
        foreach (string patch in new[] { "Core.InventoryOrder", "Capacity.SceneReady.ScenePatch", "Reach.CraftingWindow", "Stow.AutoSortPatch",
                     "Integration.PlaceStacksFavourites", "Stations.StationExtensionReach.AwakePatch", "Resources.NativeInventoryGuards.InventoryWrites" })
            Assert.Contains("  Burrow." + patch + "\n", output);
        Assert.Contains("quit; patched methods: 0; Burrow offers: 0", output);
    }

    [Fact]
    public void Load_WithoutCrucibleRefusesAndPatchesNothing()
    {
        using var host = new HostRun();
        string output = host.Run("nocrucible", "load", "patches");
        // Without the required framework, the load is refused before anything is patched and no
        // banner appears.
        Assert.Contains("load refused: Crucible is required. Patched methods: 0", output);
        Assert.Contains("patched methods: 0; patch classes: 0", output);
        Assert.DoesNotContain("storage modules loaded", output);
    }

    [Fact]
    public void ContainerSizes_FollowTheSizeFileAndItsEdits()
    {
        using var host = new HostRun();
        // The wood chest is not listed and takes the chest catch-all, wide, as 8x3. piece_chest is
        // listed at 6x4, and the ship is not a chest and keeps 2x2. An edit to the size file is
        // picked up without a reload.
        string output = host.Run("load", "place piece_chest_wood chest", "place piece_chest big", "place Karve ship", "list",
            "file sizes", "edit piece_chest: 8x5", "list big");
        Assert.Contains("chest: piece_chest_wood 8x3\nbig: piece_chest 6x4\nship: Karve 2x2", output);
        Assert.Contains("  chests: wide\n  # The containers of this game and their vanilla sizes:\n  # Cart: 6x3", output);
        Assert.Contains("read again by the plug-in\n> list big\nbig: piece_chest 8x5", output);
    }

    [Fact]
    public void Preview_ShowsRowsCapacityMoreToggleHideEmptyAndLanguage()
    {
        using var host = new HostRun();
        string output = host.Run("load", "place piece_chest_wood chest", "place piece_chest big", "give Wood 30 chest", "give Stone 12 chest",
            "give Resin 5 chest", "hover chest", "preview", "set 5a. Chest Preview/Max Entries = 2", "preview",
            "set 5a. Chest Preview/Toggle Key = F7", "key F7", "preview", "key F7", "hover big", "preview",
            "set 5a. Chest Preview/Hide Preview For Empty Chests = true", "preview", "hover chest", "lang German", "preview");
        // 3/24 counts used slots against the 8x3 chest. A Max Entries of 2 turns the third row
        // into "+ 1 more", and the toggle key turns the preview off and on. An empty chest shows
        // "Empty" until hiding empties is set, and German swaps the chest and item names.
        Assert.Contains("preview: Chest  3/24 (3 icons)\n  | Resin x5\n  | Stone x12\n  | Wood x30", output);
        Assert.Contains("preview: Chest  3/24 (2 icons)\n  | Resin x5\n  | Stone x12\n  | + 1 more", output);
        Assert.Contains("[Burrow] Status: Chest preview off\n> preview\npreview: none\n> key F7\n[Burrow] Status: Chest preview on", output);
        Assert.Contains("preview: Reinforced chest  0/24 (0 icons)\n  | Empty", output);
        Assert.Contains("Hide Preview For Empty Chests = true\n> preview\npreview: none", output);
        Assert.Contains("preview: Truhe  3/24 (2 icons)\n  | Harz x5\n  | Stein x12\n  | + 1 more", output);
    }

    [Fact]
    public void SlotOrder_PlayerTakesTheTopRowLast()
    {
        using var host = new HostRun();
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 1 chest", "give Flint 1 chest", "give LeatherScraps 1200",
            "give Flint 1", "inv", "inv chest");
        string[] player = After(output, "inv").Split('\n');
        // 1200 LeatherScraps make 24 stacks of 50, filling the lower three rows with 8 each, while
        // the Flint given last lands alone in the top row: new items take the top row last.
        Assert.Equal("  Flint 1 | - | - | - | - | - | - | -", player[1]);
        Assert.All(player[2..5], row => Assert.Equal(8, row.Split("LeatherScraps 50").Length - 1));
        Assert.StartsWith("  Wood 1 | Flint 1 | -", After(output, "inv chest").Split('\n')[1]);
    }

    [Fact]
    public void PackPanel_LaysOutTheTopRowFirstAndStacksItsKeyItems()
    {
        using var host = new HostRun();
        // After the pack panel is set and 50 frames pass, the Wood and Stone given later sit in
        // the top row and the earlier Flint sits in the second row.
        string output = host.Run("load", "give Flint 1", "packpanel 100 Wood", "frames 50", "give Wood 80", "give Stone 1", "inv");
        string[] player = After(output, "inv").Split('\n');
        Assert.Equal("  Wood 80 | Stone 1 | - | - | - | - | - | -", player[1]);
        Assert.StartsWith("  Flint 1 | -", player[2]);
    }

    [Fact]
    public void Stacks_ADropJoinsThePileNearItUnlessStacksIsOff()
    {
        using var host = new HostRun();
        // Drops of 4 and 3 merge into one pile of 7; with Stacks disabled, the drop of 2 stays a
        // separate pile.
        string output = host.Run("load", "give Wood 10", "drop Wood 4", "drop Wood 3", "piles", "set 6. Stacks/Enabled = false", "drop Wood 2", "piles");
        Assert.Contains("> piles\npiles: Wood 7\n", output);
        Assert.Contains("> piles\npiles: Wood 7, Wood 2\n", output);
    }

    [Fact]
    public void StationExtensions_ReachTheMultiplierAndFollowItsChange()
    {
        using var host = new HostRun();
        // The extension reaches 10 m at the default multiplier, 20 m at 4 and 5 m at 1. The range
        // follows both a setting change and a file edit.
        string output = host.Run("load", "place piece_workbench_ext1 block", "list block",
            "set 1. Reach/Station Extension Range Multiplier = 4", "list block", "edit 1. Reach/Station Extension Range Multiplier = 1", "list block");
        Assert.Contains("block: piece_workbench_ext1 reaches 10 m\n> set", output);
        Assert.Contains("block: piece_workbench_ext1 reaches 20 m\n> edit", output);
        Assert.EndsWith("block: piece_workbench_ext1 reaches 5 m\nquit; patched methods: 0; Burrow offers: 0\n", output);
    }

    [Fact]
    public void Crafting_TakesTheShortIngredientsFromChestsInReach()
    {
        using var host = new HostRun();
        // The chest loses 4 Wood and 2 Resin to the craft, with one status line per ingredient
        // taken from containers.
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 10 chest", "give Resin 3 chest", "give Wood 2", "craft Club", "inv chest");
        Assert.Contains("[Burrow] Status: Wood taken from the containers in reach.\n[Burrow] Status: Resin taken from the containers in reach.\ncrafted Club", output);
        Assert.StartsWith("  Wood 6 | Resin 1 | -", After(output, "inv chest").Split('\n')[1]);
    }

    [Fact]
    public void Crafting_WithAHeldChestWaitsAndTellsThePlayer()
    {
        using var host = new HostRun();
        // While the chest is held, the craft is refused with the settling message; once the hold
        // is off, the same craft proceeds.
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 10 chest", "give Resin 3 chest", "cap hold chest on",
            "craft Club", "cap hold chest off", "craft Club");
        Assert.Contains("[Burrow] Result: Items from an earlier action are still being settled. Try again in a moment.\nnot crafted", output);
        Assert.Contains("> cap hold chest off\nWildblood holds chest: off\n> craft Club\n[Burrow] Status: Wood", output);
    }

    [Fact]
    public void Building_IsPaidFromChestsInReach()
    {
        using var host = new HostRun();
        // The new chest costs 10 of the 12 Wood in the chest, and the built chest gets the same
        // 8x3 size as any unlisted wood chest.
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 12 chest", "build piece_chest_wood built 2 0 2", "inv chest", "list built");
        Assert.Contains("[Burrow] Status: Wood taken from the containers in reach.\n[Burrow] Status: Chest pays crafting and building within 20 m.\nbuilt built", output);
        Assert.StartsWith("  Wood 2 | -", After(output, "inv chest").Split('\n')[1]);
        Assert.Contains("built: piece_chest_wood 8x3", output);
    }

    [Fact]
    public void AutoSort_SortsAContainerOnOpen()
    {
        using var host = new HostRun();
        // Opening the chest sorts it, and the result here matches name order.
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 7 chest", "give Coins 9 chest", "give Stone 3 chest",
            "set 2. Stow/Auto Sort Containers = true", "open chest", "inv chest");
        Assert.StartsWith("  Coins 9 | Stone 3 | Wood 7 | -", After(output, "inv chest").Split('\n')[1]);
    }

    [Fact]
    public void PlaceStacks_KeepsFavourites()
    {
        using var host = new HostRun();
        // F is bound as the favourite key and pressed while Stone is picked. The stack-all then
        // moves only the Wood: the chest ends with 5 Wood and the 4 Stone stay in the pack.
        string output = host.Run("load", "place piece_chest_wood chest", "give Wood 1 chest", "give Stone 1 chest", "give Stone 4", "give Wood 4",
            "set 2. Stow/Favorite Item Key = F", "open chest", "pick Stone", "key F", "pick Stone", "cap favourites", "stackall chest", "inv", "inv chest");
        Assert.Contains("favourites: Stone", output);
        Assert.Contains("stacks placed: 1", output);
        Assert.StartsWith("  Stone 4 | - |", After(output, "inv").Split('\n')[2]);
        Assert.StartsWith("  Wood 5 | Stone 1 | -", After(output, "inv chest").Split('\n')[1]);
    }

    [Fact]
    public void Holds_RefuseValueWritesAndDeferVoidOnes()
    {
        using var host = new HostRun();
        // Holding the player's inventory refuses the give and the craft, while the removal is
        // deferred. Wood stays 5 until the hold is lifted and a frame passes, then drops to 3.
        string output = host.Run("load", "give Wood 5", "cap hold player on", "give Stone 3", "remove Wood 2", "craft Club", "inv",
            "cap hold player off", "frames 1", "inv");
        Assert.Contains("> give Stone 3\nnot given", output);
        Assert.Contains("[Burrow] Result: Items from an earlier action are still being settled. Try again in a moment.\nnot crafted", output);
        Assert.StartsWith("  Wood 5 | -", After(output, "inv").Split('\n')[2]);
        // The transcript is cut at the frames command so that the second inv reply is read rather
        // than the first.
        Assert.StartsWith("  Wood 3 | -", After(output[output.IndexOf("> frames 1")..], "inv").Split('\n')[2]);
    }

    [Fact]
    public void Reservations_ReserveCommitRollbackAndSurviveARestart()
    {
        using var host = new HostRun();
        // Session one commits r1, rolls back r2 and leaves r3 reserved but unsettled. The chest
        // shows Wood 7 and Resin 2, so the open reservation has not taken the Resin.
        string first = host.Run("load", "session one", "place piece_chest_wood chest", "give Wood 10 chest", "give Resin 2 chest", "give Wood 2",
            "cap reserve r1 Wood=5", "cap held chest", "cap commit r1", "cap held chest", "cap reserve r2 Resin=1", "cap rollback r2",
            "cap reserve r3 Resin=2", "inv chest");
        Assert.Contains("reserve r1: Reserved\n> cap held chest\nBurrow holds chest: True\n> cap commit r1\ncommit r1: Committed\n> cap held chest\nBurrow holds chest: False", first);
        Assert.Contains("rollback r2: RolledBack", first);
        Assert.Contains("reserve r3: Reserved", first);
        Assert.StartsWith("  Wood 7 | Resin 2 | -", After(first, "inv chest").Split('\n')[1]);
        // Session two asks again with ids under "one/". r1 reports its stored Committed outcome,
        // r3, left open across the restart, comes back RolledBack, and the chest is unchanged.
        string second = host.Run("load", "session two", "cap reserve one/r1 Wood=5", "cap reserve one/r3 Resin=2", "inv chest");
        Assert.Contains("reserve r1: Committed\n> cap reserve one/r3 Resin=2\nreserve r3: RolledBack", second);
        Assert.StartsWith("  Wood 7 | Resin 2 | -", After(second, "inv chest").Split('\n')[1]);
    }

    [Fact]
    public void ChestItemsAndTake_OfferAndPayFromChestsInReach()
    {
        using var host = new HostRun();
        // Taking Flint delivers and pays it, removing it from the chest items list while the Coins
        // remain.
        string output = host.Run("load", "place piece_chest_wood chest", "give Flint 3 chest", "give Coins 5 chest", "cap items",
            "cap take chest Flint", "cap items");
        Assert.Contains("chest items: chest Flint 3, chest Coins 5\n", output);
        Assert.Contains("delivered Flint\ntake Flint: 0 (paid)\n> cap items\nchest items: chest Coins 5\n", output);
    }

    [Fact]
    public void FeedSource_FollowsItsTagToggle()
    {
        using var host = new HostRun();
        // The feed source tag starts off, and each press of the bound key on the open chest
        // toggles it.
        string output = host.Run("load", "place piece_chest_wood chest", "cap feed chest", "set 2. Stow/Feed Source Key = LeftAlt+J",
            "open chest", "key LeftAlt+J", "cap feed chest", "key LeftAlt+J", "cap feed chest");
        Assert.Contains("feed source chest: False\n> set", output);
        Assert.Contains("[Burrow] Result: Chest is now a feed source.\n> cap feed chest\nfeed source chest: True", output);
        Assert.Contains("[Burrow] Result: Chest is no longer a feed source.\n> cap feed chest\nfeed source chest: False", output);
    }

    [Fact]
    public void FeatureOwners_AnswerForStowRowAndStacks()
    {
        using var host = new HostRun();
        // Both features name this plug-in as owner; disabling Stacks makes it report that it no
        // longer runs stacks.
        string output = host.Run("load", "cap owners", "set 6. Stacks/Enabled = false", "cap owners");
        Assert.Contains("stow_row: owner com.cyribex.burrow, runs it: True\nstacks: owner com.cyribex.burrow, runs it: True\n> set", output);
        Assert.Contains("stacks: owner com.cyribex.burrow, runs it: False", output);
    }

    [Fact]
    public void StepAside_ReportsMultiUserChestAndAStowAddOn()
    {
        using var host = new HostRun();
        // With both add-ons installed before load, the plug-in steps aside from shared chests and
        // from stow buttons, and each step aside is followed by its notice.
        string output = host.Run("addon com.authord.valheim.MultiUserChest MultiUserChest", "addon authorb.AutoStore AutoStore", "load",
            "place piece_chest_wood chest", "set 2. Stow/Auto Sort Containers = true", "open chest");
        Assert.Contains("[Crucible] step aside: com.cyribex.burrow multi_user_chests -> MultiUserChest (com.authord.valheim.MultiUserChest)\n" +
            "[Crucible] notice: Another installed mod shares chests between players", output);
        Assert.Contains("[Crucible] step aside: com.cyribex.burrow stow_buttons -> AutoStore (authorb.AutoStore)\n" +
            "[Info:Burrow] Another installed mod adds stow buttons", output);
    }

    [Fact]
    public void OldConfig_UpgradesHotkeysAndDefaultsOnce()
    {
        using var host = new HostRun();
        // An old config gets three hotkeys reset to unbound and one setting default changed, with
        // Sort Container Key left at U and the defaults marker written as 1. After the user binds
        // a key and reloads, no upgrade runs again and the binding survives.
        string output = host.Run("oldconfig", "load", "file config");
        Assert.Contains("Hotkey defaults updated: 1. Reach/Pull Modifier, 1. Reach/Toggle Key, 2. Stow/Favorite Item Key now start unbound", output);
        Assert.Contains("Setting defaults updated: 2. Stow/Trash Uses Salvage = true", output);
        Assert.Contains("  Sort Container Key = U\n", output);
        Assert.Contains("  Hotkey Defaults Version = 1\n", output);
        host.Run("load", "set 2. Stow/Favorite Item Key = F");
        string again = host.Run("load", "file config");
        Assert.DoesNotContain("defaults updated", again);
        Assert.Contains("  Favorite Item Key = F\n", again);
    }
}
