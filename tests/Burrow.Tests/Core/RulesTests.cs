/*
 * Pins the pure rule helpers with table-driven cases: container size parsing and resolving, chest
 * preview rows, columns and labels, and hotkey and setting default upgrades. It also covers write
 * classification under a hold, shared chest take arithmetic, the slow join wait, station range
 * scaling, step-aside matching, version floors, captions and the recovery throttle. Each helper is
 * called directly with literal inputs, so every case also works as a worked example of its rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Burrow;

namespace Burrow.Tests.Core;

public class ContainerSizeTests
{
    /// <summary>
    /// Fails the test on a parse failure, so the size cases only need to read the parsed result.
    /// </summary>
    static ContainerSizeSpec Parse(string text) { Assert.True(ContainerSizeSpec.TryParse(text, out var spec, out _)); return spec; }

    [Theory]
    [InlineData(" 6 X 4 ", "6x4")]
    [InlineData("WIDE", "wide")]
    [InlineData("double", "double")]
    [InlineData("Vanilla", "vanilla")]
    public void TryParse_ReadsSizesAndWords(string text, string written)
    {
        // Parsing trims spaces and ignores case, and ToString writes the normal form, so " 6 X 4 "
        // becomes "6x4" and "WIDE" becomes "wide".
        Assert.Equal(written, Parse(text).ToString());
    }

    [Theory]
    [InlineData("x4")]
    [InlineData("0x4")]
    [InlineData("+6x4")]
    [InlineData("huge")]
    [InlineData(null)]
    public void TryParse_FailsToVanillaWithEcho(string text)
    {
        // A missing width, a zero, a leading plus, an unknown word and null all fail. The spec
        // falls back to Vanilla and the error opens with the input in quotes.
        Assert.False(ContainerSizeSpec.TryParse(text, out var spec, out var error));
        Assert.Equal(ContainerSizeKind.Vanilla, spec.Kind);
        Assert.StartsWith("'" + (text ?? "") + "'", error);
    }

    [Theory]
    [InlineData("6x4", 5, 2, 6, 4)]
    [InlineData("double", 5, 0, 5, 2)]
    [InlineData("wide", 5, 2, 8, 3)]
    [InlineData("wide", 10, 2, 10, 4)]
    [InlineData("vanilla", 5, 2, 5, 2)]
    public void Resolve_SizesAgainstContainersOwn(string spec, int width, int height, int expectedWidth, int expectedHeight)
    {
        // An exact size ignores the container's own size. Double turns 5x0 into 5x2, wide turns
        // 5x2 into 8x3 and 10x2 into 10x4, and vanilla keeps the container's own size.
        Assert.Equal((expectedWidth, expectedHeight), Parse(spec).Resolve(width, height));
    }

    [Fact]
    public void ExactAndCover_KeepEveryItemVisible()
    {
        // A zero width is refused, and Cover(4, 2, 5, 0) yields 6x2.
        Assert.Throws<ArgumentOutOfRangeException>(() => ContainerSizeSpec.Exact(0, 1));
        Assert.Equal((6, 2), ContainerSizeSpec.Cover(4, 2, 5, 0));
    }

    [Fact]
    public void Defaults_ListedPrefabWinsThenChestsCatchAll()
    {
        var listed = new Dictionary<string, ContainerSizeSpec> { ["piece_chest"] = ContainerSizeSpec.Exact(6, 4) };
        var chests = ContainerSizeSpec.Wide;
        // Listed prefab names match regardless of case and any other chest gets the catch-all. A
        // non-chest gets no default, and keepsOwnSize suppresses even a listed entry.
        Assert.Equal("6x4", ContainerSizeDefaults.For("Piece_Chest", true, listed, chests).ToString());
        Assert.Equal("wide", ContainerSizeDefaults.For("piece_chest_wood", true, listed, chests).ToString());
        Assert.Null(ContainerSizeDefaults.For("cart", false, listed, chests));
        Assert.Null(ContainerSizeDefaults.For("piece_chest", true, listed, chests, keepsOwnSize: true));
    }
}

public class ChestPreviewTests
{
    static readonly PreviewItem[] Food = {
        new("Apple", "apple", 1, 0, 5, 1, 3),
        new("bread", "bread", 1, 0, 2, 4, 1),
        new("Carrot", "carrot", 1, 0, 1, 6, 1) };
    /// <summary>
    /// Joins row names so a whole ordering can be compared as one string.
    /// </summary>
    static string Names(IEnumerable<PreviewRow> rows) => string.Join(",", rows.Select(r => r.Name));

    [Theory]
    [InlineData(PreviewSort.Value, false, "Apple,Carrot,bread")]
    [InlineData(PreviewSort.Weight, false, "Carrot,bread,Apple")]
    [InlineData(PreviewSort.Name, false, "Apple,bread,Carrot")]
    [InlineData(PreviewSort.Amount, true, "Apple,bread,Carrot")]
    public void Rows_SortByChosenKey(PreviewSort sort, bool descending, string order)
    {
        // Value and Weight sort on stack totals, the count times the sixth or seventh argument.
        // Values are Apple 5×1=5, Carrot 1×6=6 and bread 2×4=8, giving Apple, Carrot, bread
        // ascending. Weights of 15, 2 and 1 give Carrot, bread, Apple. Name order ignores case.
        Assert.Equal(order, Names(ChestPreviewRules.Rows(Food, false, sort, descending, 0, out _)));
    }

    [Fact]
    public void Rows_CombineSameKindAndCutToLimit()
    {
        var items = Food.Append(new PreviewItem("Apple", "apple", 1, 0, 4, 1, 3)).Append(new PreviewItem("Apple", "apple", 2, 0, 1, 20, 3));
        // Combining merges rows of the same kind and quality. The two quality-1 Apples of 5 and 4
        // become count 9 with total value 9, while the quality-2 Apple stays a separate row of
        // value 20. Sorted by value descending with a limit of 2, the top two of four rows are
        // kept and 2 are reported hidden.
        var rows = ChestPreviewRules.Rows(items, true, PreviewSort.Value, true, 2, out int hidden);
        Assert.Equal(new[] { (2, 1, 20f), (1, 9, 9f) }, rows.Select(r => (r.Quality, r.Count, r.Value)));
        Assert.Equal(2, hidden);
    }

    [Fact]
    public void Rows_TiesFallToHigherQualityThenName()
    {
        var items = new[] { new PreviewItem("b", "x", 1, 0, 1, 2, 0), new PreviewItem("a", "x", 1, 0, 1, 2, 0), new PreviewItem("c", "x", 3, 0, 1, 2, 0) };
        // All three rows total 2, so quality 3 leads and the two quality-1 rows fall back to name
        // order.
        Assert.Equal("c,a,b", Names(ChestPreviewRules.Rows(items, false, PreviewSort.Value, true, 0, out _)));
    }

    [Theory]
    [InlineData(0, 2, new[] { 0 })]
    [InlineData(7, 3, new[] { 3, 2, 2 })]
    [InlineData(2, 3, new[] { 1, 1 })]
    [InlineData(5, 0, new[] { 5 })]
    [InlineData(10, 9, new[] { 4, 3, 3 })]
    public void Columns_BalanceRowsOverAtMostThree(int rows, int columns, int[] widths)
    {
        // Columns never exceed three or the row count, and never drop below one. Rows are split as
        // evenly as possible with extras in the leading columns, so 7 over 3 gives 3,2,2 and 10
        // gives 4,3,3; zero rows still yield one column.
        Assert.Equal(widths, ChestPreviewRules.Columns(rows, columns));
    }

    [Theory]
    [InlineData(3, 8, "{0}/{1} {2}%", "3/8 38%")]
    [InlineData(1, 0, "{2}", "0")]
    [InlineData(1, 2, "{5}", "")]
    [InlineData(1, 2, null, "")]
    public void Capacity_FormatsOrGivesEmpty(int used, int total, string format, string text)
    {
        // The format receives used, total and a rounded percentage as arguments 0 to 2, so 3 of 8
        // is 37.5, shown as 38. A zero total gives 0 percent, and a null format or an argument
        // index past those three yields an empty result instead of throwing.
        Assert.Equal(text, ChestPreviewRules.Capacity(used, total, format));
    }

    [Theory]
    [InlineData("Sword", 3, 2, true, "Sword ★3 x2")]
    [InlineData("Sword", 3, 1, false, "Sword")]
    [InlineData(null, 1, 1, true, "")]
    public void Label_MarksQualityAndCount(string name, int quality, int count, bool showQuality, string label)
    {
        // The second case drops both marks, hiding the quality and a count of 1; a null name gives
        // an empty label.
        Assert.Equal(label, ChestPreviewRules.Label(name, quality, count, showQuality));
    }

    [Theory]
    [InlineData(0, true, false)]
    [InlineData(0, false, true)]
    [InlineData(1, true, true)]
    public void ShowsChest_HidesOnlyEmptyWhenAsked(int items, bool hideEmpty, bool shown)
    {
        Assert.Equal(shown, ChestPreviewRules.ShowsChest(items, hideEmpty));
    }
}

public class RulesTests
{
    /// <summary>
    /// Only "a" has its two key values equal in exact case; "b" differs outright, "c" has none, and
    /// "d" differs only by case.
    /// </summary>
    static readonly HotkeyDefaults.Saved[] Saved = {
        new("a", "F1", "F1"), new("b", "F2", "F1"), new("c", null, null), new("d", "f1", "F1") };

    [Theory]
    [InlineData(0, new[] { "a" })]
    [InlineData(1, new string[0])]
    public void Plan_ClearsOnlyUnchangedOldDefaultsBeforeCurrent(int marker, string[] cleared)
    {
        // Marker 0 predates the current defaults, so only "a" is cleared; the case-only mismatch
        // keeps "d". Marker 1 clears nothing and a null list gives an empty plan, and both
        // planners apply the same rule.
        Assert.Equal(cleared, HotkeyDefaults.Plan(marker, Saved));
        Assert.Equal(cleared, SettingDefaults.Plan(marker, Saved));
        Assert.Empty(HotkeyDefaults.Plan(0, null));
    }

    [Theory]
    [InlineData("AddItem", true, false, HeldWrite.Defer)]
    [InlineData("AddItem", false, false, HeldWrite.Refuse)]
    [InlineData("MoveAll", true, false, HeldWrite.Neutral)]
    [InlineData("Load", false, false, HeldWrite.Allow)]
    [InlineData("additem", false, false, HeldWrite.Allow)]
    [InlineData("RemoveItem", false, true, HeldWrite.Allow)]
    public void Classify_GuardsNamedWritesWhileHeld(string method, bool returnsVoid, bool insideLoad, HeldWrite expected)
    {
        // Guarding goes by exact method name and only outside a load. A void AddItem is deferred,
        // a value-returning one is refused and MoveAll is neutral. Load, a lower-case name or any
        // call inside a load are allowed.
        Assert.Equal(expected, InventoryHoldRules.Classify(method, returnsVoid, insideLoad));
    }

    [Theory]
    [InlineData("wood", 3, "wood", 5, 0, 3)]
    [InlineData("wood", 5, "wood", 3, 3, 3)]
    [InlineData("wood", 5, null, 3, 3, 3)]
    [InlineData("wood", 5, "stone", 3, 0, 0)]
    [InlineData(null, 5, null, 3, 0, 0)]
    [InlineData("wood", 5, "wood", 0, 0, 0)]
    public void Arbiter_TakesAllOrPartOfMatchingSlot(string slot, int stack, string wanted, int amount, int exact, int partial)
    {
        // ExactTake gives the whole amount only when the slot matches and its stack covers it;
        // PartialTake gives what the stack has, up to the amount. A null wanted name matches any
        // named slot, a null slot matches nothing, and an amount of 0 takes nothing.
        Assert.Equal(exact, SharedChestArbiter.ExactTake(slot, stack, wanted, amount));
        Assert.Equal(partial, SharedChestArbiter.PartialTake(slot, stack, wanted, amount));
    }

    [Theory]
    [InlineData(50f, 60f, 70000, 80000, false, 110f, true, false, true)]
    [InlineData(10f, 60f, 70000, 80000, false, 70f, true, false, false)]
    [InlineData(50f, 60f, 70000, 80000, true, 110f, true, false, false)]
    [InlineData(270f, 280f, 70000, 80000, false, 300f, true, false, true)]
    [InlineData(50f, 30f, 70000, 80000, false, 30f, false, true, false)]
    [InlineData(300f, 400f, 70000, 80000, false, 400f, false, true, false)]
    [InlineData(50f, 60f, 70000, -1, false, 60f, true, false, false)]
    public void SlowJoinWait_ExtendsOnlyOnShrinkingBacklog(float now, float deadline, int queued, int previous, bool logged,
        float nextDeadline, bool holding, bool giveUp, bool logSlow)
    {
        // A negative previous count stands for no earlier sample and selects the overload without
        // one.
        var step = previous < 0 ? SlowJoinWait.Advance(0f, deadline, now, queued, logged) : SlowJoinWait.Advance(0f, deadline, now, queued, logged, previous);
        // When the queue shrank from 80000 to 70000, the deadline moves to now plus 60, so 50
        // gives 110, but 270 gives 300 rather than 330. A passed deadline or a now of 300 gives
        // up, and an already logged wait does not log again. An extension at time 10 does not log,
        // and with no previous sample the deadline stays 60.
        Assert.Equal((nextDeadline, holding, giveUp, logSlow), (step.Deadline, step.Holding, step.GiveUp, step.LogSlow));
    }

    [Fact]
    public void SlowJoinWait_MessagesShowWholeSecondsAndVersion()
    {
        // 19.6 seconds is shown as 20 in every line.
        Assert.All(SlowJoinWait.NoAnswerLines(19.6f), line => Assert.Contains("20", line));
        Assert.StartsWith("This server runs Burrow 1.2.3. /", SlowJoinWait.ServerRuns("Burrow", "1.2.3"));
    }

    [Fact]
    public void StationRange_MultipliesFirstSeenBase()
    {
        var range = new StationExtensionRange();
        // The first base seen for a station is kept: the second call passes base 10 but gets 5 × 3
        // = 15, and TryGetVanilla returns that first base.
        Assert.Equal(10f, range.Effective("forge", 5f, 2f));
        Assert.Equal(15f, range.Effective("forge", 10f, 3f));
        Assert.True(range.TryGetVanilla("forge", out var vanilla) && vanilla == 5f);
        Assert.Throws<ArgumentNullException>(() => range.Effective(null, 5f, 2f));
    }

    [Theory]
    [InlineData(float.NaN, 1f)]
    [InlineData(float.PositiveInfinity, 1f)]
    [InlineData(0.5f, 1f)]
    [InlineData(20f, 10f)]
    [InlineData(3f, 3f)]
    public void StationRange_ClampsMultiplier(float multiplier, float clamped)
    {
        // Multipliers are held within 1 to 10, and NaN or infinity becomes 1.
        Assert.Equal(clamped, StationExtensionRange.Clamp(multiplier));
    }

    [Theory]
    [InlineData(true, true, true, MultiUserOutcome.SteppedAside)]
    [InlineData(true, false, true, MultiUserOutcome.Ignored)]
    [InlineData(true, false, false, MultiUserOutcome.AllUsers)]
    [InlineData(false, false, false, MultiUserOutcome.Configured)]
    public void MultiUser_ResolvesInFixedOrder(bool enabled, bool steppedAside, bool ignored, MultiUserOutcome outcome)
    {
        // Disabled gives Configured. When enabled, stepping aside wins over being ignored, and
        // only with neither does the feature apply to all users.
        Assert.Equal(outcome, MultiUserChests.Resolve(enabled, steppedAside, ignored));
    }

    [Fact]
    public void StepAside_MatchesExactGuidsInListOrder()
    {
        // Matching needs the exact identifier, so a case-only difference finds nothing, and null
        // or empty entries are skipped; a null list throws.
        Assert.Same(MultiUserChests.Source, MultiUserChests.StepAsideMatch(new[] { null, "com.authord.valheim.MultiUserChest" }));
        Assert.Null(MultiUserChests.StepAsideMatch(new[] { "com.authord.valheim.multiuserchest" }));
        Assert.Equal("AutoStore", StowRowStepAside.Match(new[] { null, "", "authorc.SimpleSort", "authorb.AutoStore" }).Name);
        Assert.Null(StowRowStepAside.Match(new[] { "authorb.autostore" }));
        Assert.Throws<ArgumentNullException>(() => StowRowStepAside.Match(null));
    }

    [Theory]
    [InlineData("1.4.7", "1.4.0")]
    [InlineData("2.0", "2.0.0")]
    public void VersionFloor_DropsPatch(string version, string floor)
    {
        // The patch number is set to 0, and a two-part version gains a zero patch.
        Assert.Equal(floor, VersionFloor.OldestAccepted(version));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1")]
    public void VersionFloor_RefusesUnparsable(string version)
    {
        // Null, or a version with one part, throws an ArgumentException or a subtype.
        Assert.ThrowsAny<ArgumentException>(() => VersionFloor.OldestAccepted(version));
    }

    [Theory]
    [InlineData(12.341f, 12.34f)]
    [InlineData(12.349f, 12.35f)]
    public void SavedDurability_RoundsToHundredths(float loaded, float exact)
    {
        // Loaded durability snaps to the nearest hundredth: 12.341 becomes 12.34 and 12.349
        // becomes 12.35.
        Assert.Equal(exact, SavedDurability.Exact(loaded), 4);
    }

    [Theory]
    [InlineData("German", ColumnCaptions.Sort, "Ordne")]
    [InlineData("Klingon", ColumnCaptions.TopUp, "Top up")]
    [InlineData(null, ColumnCaptions.StoreAll, "Store all")]
    [InlineData("German", "unknown", null)]
    public void ColumnCaptions_FallBackToEnglish(string language, string key, string caption)
    {
        // An unknown or null language falls back to English captions; an unknown key gives null in
        // any language.
        Assert.Equal(caption, ColumnCaptions.For(language, key));
    }

    [Fact]
    public void RecoveryThrottle_PassesOncePerInterval()
    {
        var throttle = new RecoveryThrottle(10);
        // The throttle passes at 0, refuses at 9.9 and passes again at 10, so a full interval
        // after the last pass reopens it.
        Assert.Equal(new[] { true, false, true }, new[] { 0d, 9.9, 10 }.Select(throttle.TryEnter));
    }
}
