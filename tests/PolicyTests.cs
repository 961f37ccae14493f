/*
 * Unit tests that call the static policy helpers directly, without a lobby. The values checked
 * double as worked examples of the matching, level arithmetic, shop limits, pooled totals and
 * payload checks that the lobby tests rely on.
 */
using Xunit;

namespace SharedUpgradesFix.Tests;

// The pure rules the jobs rest on, a test per rule.
public class PolicyTests
{
    [Fact]
    public void SyncPolicyExcludesConsumablesAndListedUpgrades()
    {
        // Extra Life is excluded even with an empty list, as a consumable.
        Assert.True(SyncPolicy.Excluded("playerUpgradeExtra Life", ""));
        // List matching is case-insensitive, trims spaces and accepts ';' as a separator. A short
        // name without the "playerUpgrade" prefix matches the full key.
        Assert.True(SyncPolicy.Excluded("playerUpgradeHealth", " health ;Speed"));
        Assert.True(SyncPolicy.Excluded("playerUpgradeHealth", "playerUpgradeHealth"));
        // Spaces inside a name are not removed, so "Heal th" does not match Health.
        Assert.False(SyncPolicy.Excluded("playerUpgradeHealth", "Heal th, Stamina"));
        Assert.True(SyncPolicy.Consumable("second_chance"));
        // A null id is answered false rather than throwing.
        Assert.False(SyncPolicy.Consumable(null));
    }

    [Fact]
    public void SyncPolicyLevelArithmetic()
    {
        Assert.Equal(0, SyncPolicy.Delta(3, 3));
        // A negative first argument counts as zero, so the result is 3 and not 4.
        Assert.Equal(3, SyncPolicy.Delta(-1, 3));
        // A limit of 4 caps the highest level, 5. A limit of 0 leaves it uncapped.
        Assert.Equal(4, SyncPolicy.Target(new[] { 2, 5, 3 }, 4));
        Assert.Equal(5, SyncPolicy.Target(new[] { 2, 5, 3 }, 0));
        Assert.Equal(2, SyncPolicy.Increment(5, 2));
        // Checks that int.MaxValue passes through without overflowing.
        Assert.Equal(int.MaxValue, SyncPolicy.Increment(int.MaxValue, 0));
    }

    [Fact]
    public void ShopPolicyLimits()
    {
        Assert.Equal(1, ShopUpgradePolicy.Enough(true, 0, 10));
        Assert.Equal(5, ShopUpgradePolicy.Enough(false, 0, 10, 5));
        Assert.Equal(0, ShopUpgradePolicy.Enough(false, 0, 0));
        // Room is the limit minus the lowest level: 5 − 1 = 4. No levels gives the full 5, and a
        // level above the limit (5 − 7) is clamped to 0.
        Assert.Equal(4, ShopUpgradePolicy.Room(5, new[] { 3, 1 }));
        Assert.Equal(5, ShopUpgradePolicy.Room(5, new int[0]));
        Assert.Equal(0, ShopUpgradePolicy.Room(5, new[] { 7 }));
        // A chance of 0.25 per level reaches full chance at level 4. NaN and very small steps
        // return 0 instead of a huge level count.
        Assert.Equal(4, ShopUpgradePolicy.FullChanceAt(0.25f));
        Assert.Equal(0, ShopUpgradePolicy.FullChanceAt(float.NaN));
        Assert.Equal(0, ShopUpgradePolicy.FullChanceAt(0.0001f));
    }

    [Fact]
    public void ShopPolicyReadsListedLevelsAndNames()
    {
        // The entry with an empty name and the non-numeric "x" are skipped. Of the matching
        // entries, the highest, 10, wins over 2.
        Assert.Equal(10, ShopUpgradePolicy.ListedLevel("=3, Panic Response=x; Panic Response=10, Panic Response=2", name => name == "Panic Response"));
        Assert.Equal(0, ShopUpgradePolicy.ListedLevel("Panic Response=0", _ => true));
        Assert.True(ShopUpgradePolicy.NameMatches("Mod: Map Zoom", "Map Zoom", "playerUpgradeMap Zoom"));
        // A prefix with nothing after it does not match.
        Assert.False(ShopUpgradePolicy.NameMatches("Mod:", "Map Zoom", "playerUpgradeMap Zoom"));
    }

    [Fact]
    public void PooledTotalsCountEachConnectedContributionOnce()
    {
        var levels = new Dictionary<string, int> { ["a"] = 3, ["b"] = -1, ["c"] = int.MaxValue };
        // "a" counts once though listed twice. Negative "b", the empty id and unknown "x" add
        // nothing, so the total is 3.
        Assert.Equal(3, PooledDisplayPolicy.Total(levels, new[] { "a", "a", "b", "", "x" }));
        // 3 + int.MaxValue saturates at int.MaxValue instead of wrapping.
        Assert.Equal(int.MaxValue, PooledDisplayPolicy.Total(levels, new[] { "a", "c" }));
        // Overrides replace values in a copy, with negatives clamped to 0 (k: −4 → 0). Keys that
        // are not overridden keep their value.
        var shown = PooledDisplayPolicy.DisplayCopy(new Dictionary<string, int> { ["k"] = 1, ["p"] = 2 }, new Dictionary<string, int> { ["k"] = -4 });
        Assert.Equal(new Dictionary<string, int> { ["k"] = 0, ["p"] = 2 }, shown);
    }

    [Fact]
    public void ChargeKeysAndOwnersFollowTheHostsRules()
    {
        Assert.False(ChargeLedgerModel.ValidKey("playerUpgrade"));
        // Both a bare prefix and an overlong key are rejected.
        Assert.False(ChargeLedgerModel.ValidKey("playerUpgrade" + new string('x', 116)));
        Assert.False(ChargeLedgerModel.ValidOwner(" "));
    }

    [Fact]
    public void LevelPayloadsAreTakenWholeOrNotAtAll()
    {
        // Names and levels are paired by index, and the decode succeeds only when every pair is
        // valid.
        Assert.True(Net.TryDecode(new[] { "playerUpgradeHealth" }, new[] { 2 }, out var levels) && levels["playerUpgradeHealth"] == 2);
        Assert.False(Net.TryDecode(new[] { "playerUpgradeHealth" }, new[] { 1, 2 }, out _));
        // Equal lengths are not enough: "Health" lacks the prefix, so the whole payload is
        // refused.
        Assert.False(Net.TryDecode(new[] { "playerUpgradeHealth", "Health" }, new[] { 1, 2 }, out _));
        Assert.False(Net.TryDecode(new[] { "playerUpgradeHealth" }, new[] { -1 }, out _));
        Assert.False(Net.TryDecode(new[] { "playerUpgradeHealth", "playerUpgradeHealth" }, new[] { 1, 2 }, out _));
        // 513 entries is over the accepted count, even though each entry is valid alone.
        Assert.False(Net.TryDecode(Enumerable.Repeat("playerUpgradeHealth", 513).ToArray(), new int[513], out _));
    }
}
