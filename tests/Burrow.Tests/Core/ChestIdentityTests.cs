/*
 * Checks ChestIdentity, which ties a token and a list of native-id aliases to a world number and
 * round-trips them through an encoded byte form. Tests cover reading back in the same world and
 * refusing bytes from another world or damaged bytes. They also check the alias bound, the
 * validation Create applies, and Resolve, which picks one chest from a list by token or native id
 * through caller-supplied selectors.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Burrow;

namespace Burrow.Tests.Core;

public class ChestIdentityTests
{
    /// <summary>
    /// Pairs a native id with an optional identity; null means the chest has no persistent token.
    /// </summary>
    sealed record Chest(string Native, ChestIdentity Identity);

    [Fact]
    public void Encode_ReadsBackInTheSameWorld()
    {
        // Aliases keep insertion order: the creation id first, then remembered ones.
        var identity = ChestIdentity.Create(7, "12:34").Remember("-5:99");
        var read = ChestIdentity.Read(identity.Encode(), 7);
        Assert.Equal(identity.Token, read.Token);
        Assert.Equal(new[] { "12:34", "-5:99" }, read.Aliases);
        Assert.True(read.Matches("-5:99") && read.Matches(identity.Token));
    }

    [Theory]
    [InlineData("other world")]
    [InlineData("checksum")]
    [InlineData("too short")]
    public void Read_RefusesForeignOrDamagedBytes(string damage)
    {
        // Each row damages one thing: reading with world 8, flipping byte 20, or cutting the bytes
        // to 48. Each must throw InvalidDataException.
        var bytes = ChestIdentity.Create(7, "12:34").Encode();
        long world = 7;
        if (damage == "other world") world = 8;
        if (damage == "checksum") bytes[20] ^= 0xFF;
        if (damage == "too short") bytes = bytes.Take(48).ToArray();
        Assert.Throws<InvalidDataException>(() => ChestIdentity.Read(bytes, world));
    }

    [Fact]
    public void Remember_KeepsKnownAliasAndStopsAtBound()
    {
        var identity = ChestIdentity.Create(1, "1:1");
        // Starting from "1:1", this adds "1:2" up to MaximumAliases, which the last assertion
        // shows is 512. Remembering a known alias returns the same instance, while a new one past
        // the bound throws.
        for (int seed = 2; seed <= ChestIdentity.MaximumAliases; seed++) identity = identity.Remember("1:" + seed);
        Assert.Same(identity, identity.Remember("1:7"));
        Assert.Throws<InvalidDataException>(() => identity.Remember("1:513"));
        Assert.Equal(512, ChestIdentity.Read(identity.Encode(), 1).Aliases.Count);
    }

    [Theory]
    [InlineData(0, "12:34")]
    [InlineData(1, "12:0")]
    [InlineData(1, "012:34")]
    [InlineData(1, "12:+3")]
    [InlineData(1, "12")]
    [InlineData(1, null)]
    public void Create_RefusesZeroWorldOrNonCanonicalNativeId(long world, string nativeId)
    {
        // The rows refuse world 0. They also refuse native ids that are not two colon-separated
        // integers, or that have a leading zero, a plus sign or a zero second part.
        Assert.Throws<InvalidDataException>(() => ChestIdentity.Create(world, nativeId));
    }

    [Fact]
    public void Resolve_NeedsOneMatchAndPersistentTokenByDefault()
    {
        var a = ChestIdentity.Create(5, "1:10");
        var chests = new[] { new Chest("1:10", a), new Chest("3:30", null) };
        // A chest with an identity is found by token or by native id. The chest without one is
        // found only when requirePersistent is false, and two chests sharing a native id give
        // null.
        Assert.Same(chests[0], ChestIdentity.Resolve(chests, a.Token, c => c.Native, c => c.Identity));
        Assert.Same(chests[0], ChestIdentity.Resolve(chests, "1:10", c => c.Native, c => c.Identity));
        Assert.Null(ChestIdentity.Resolve(chests, "3:30", c => c.Native, c => c.Identity));
        Assert.Same(chests[1], ChestIdentity.Resolve(chests, "3:30", c => c.Native, c => c.Identity, requirePersistent: false));
        var twice = chests.Append(new Chest("1:10", null)).ToArray();
        Assert.Null(ChestIdentity.Resolve(twice, "1:10", c => c.Native, c => c.Identity, requirePersistent: false));
    }
}
