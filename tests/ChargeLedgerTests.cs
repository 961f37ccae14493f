/*
 * Drives a scripted Lobby of several games, each loading REPOLib and MoreUpgrades, to check how
 * purchased Extra Life charges are shared, spent and kept across games, hosts, joins and saves.
 * Start writes every player's MoreUpgrades config allowing team upgrades, then alice's plugin
 * config, then runs the script; levels are read back through the helpers of GameUpgradeTests.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class ChargeLedgerTests
{
    /// <summary>
    /// The leading space matters: "host alice$" becomes "host alice REPOLib MoreUpgrades".
    /// </summary>
    private const string Mods = " REPOLib MoreUpgrades";

    /// <summary>
    /// alice's plugin config is always written, empty when hostCfg is empty; data reuses an
    /// existing data folder so a second lobby can load the first one's save.
    /// </summary>
    private static Lobby.Lobby Start(string hostCfg, string script, string data = null)
    {
        var lobby = new Lobby.Lobby(data);
        foreach (var player in new[] { "alice", "bob", "carol", "dave" })
            Cfg(lobby, player, "[Extra Life]\nAllow Team Upgrades = true\n", "bulletbot.moreupgrades");
        Cfg(lobby, "alice", hostCfg);
        Run(lobby, script.Replace("$", Mods));
        return lobby;
    }

    private const string Three = "host alice$\njoin bob$\njoin carol$\nwait 3\n";

    [Fact]
    public void PurchasesAreSharedOnceAndSpendingIsKept()
    {
        var lobby = Start("", Three + "buy bob Extra Life\nwait 3");
        AssertEveryGame(lobby, "Extra Life", 1, "alice", "bob", "carol");
        Run(lobby, "die carol\nwait 8");
        // Carol's death spends only her own charge: every game drops carol to 0 while carol's game
        // still shows bob at 1.
        foreach (var viewer in new[] { "alice", "bob", "carol" }) Assert.Equal(0, Level(lobby, viewer, "Extra Life", "carol"));
        Assert.Equal(1, Level(lobby, "carol", "Extra Life", "bob"));
        Assert.DoesNotContain(lobby.Run("panel carol"), line => line.Contains("Extra Life"));
    }

    [Fact]
    public void ClientsFollowTheHostsCountAndANewHostKeepsWhatPlayersHold()
    {
        // alice's purchase and bob's death land in one step, so +1 and -1 on bob's 1 must net to 1
        // on every game.
        var racing = Start("", Three + "buy carol Extra Life\nwait 3\nbuy alice Extra Life\ndie bob\nwait 6");
        foreach (var viewer in new[] { "alice", "bob", "carol" }) Assert.Equal(1, Level(racing, viewer, "Extra Life", "bob"));
        // After alice, the host, leaves, bob's second purchase must build on the 1 that bob and
        // carol still hold, giving 2.
        var migrated = Start("", Three + "buy bob Extra Life\nwait 3\nleave alice\nwait 4\nbuy bob Extra Life\nwait 4");
        AssertEveryGame(migrated, "Extra Life", 2, "bob", "carol");
    }

    [Fact]
    public void LateAndReturningPlayersGetWhatTheyMissed()
    {
        // Trace: bob's buy gives everyone 1, carol dies to 0, dave joins and gets 1, alice buys
        // while carol is away (dave 2), and carol returns with that missed 1.
        var lobby = Start("", Three + "buy bob Extra Life\nwait 3\ndie carol\nwait 3\njoin dave$\nwait 3\nleave carol\nbuy alice Extra Life\nwait 3\njoin carol$\nwait 3");
        Assert.Equal(2, Level(lobby, "dave", "Extra Life", "dave"));
        Assert.Equal(1, Level(lobby, "carol", "Extra Life", "carol"));
        Assert.Equal(1, Level(lobby, "alice", "Extra Life", "carol"));

        // With GrantHistoryOnJoin off dave starts at 0, yet later purchases still reach him; his
        // game shows carol at 2, bob's charge plus her own.
        var noHistory = Start("[Consumable charges]\nGrantHistoryOnJoin = false\n", Three + "buy bob Extra Life\nwait 3\njoin dave$\nwait 3");
        Assert.Equal(0, Level(noHistory, "dave", "Extra Life", "dave"));
        Run(noHistory, "buy carol Extra Life\nwait 3");
        Assert.Equal(1, Level(noHistory, "dave", "Extra Life", "dave"));
        Assert.Equal(2, Level(noHistory, "dave", "Extra Life", "carol"));
    }

    [Fact]
    public void ShareLimitCapsSharedCharges()
    {
        // Share limit 1 caps what the others receive at 1 while bob, the buyer, keeps both.
        var lobby = Start("[Upgrade - MoreUpgrades - Extra Life]\nExtra Life - Share limit = 1\n", Three + "buy bob Extra Life\nbuy bob Extra Life\nwait 3");
        Assert.Equal(1, Level(lobby, "carol", "Extra Life", "alice"));
        Assert.Equal(1, Level(lobby, "carol", "Extra Life", "carol"));
        Assert.Equal(2, Level(lobby, "carol", "Extra Life", "bob"));
    }

    [Fact]
    public void LedgerIsSavedWithTheRun()
    {
        var first = Start("", Three + "buy bob Extra Life\nwait 3\ndie carol\nwait 3\nsave alice");
        // A new lobby on the first one's data folder loads alice's save; carol joins before bob
        // this time.
        var second = Start("", "host alice$\nload alice\njoin carol$\njoin bob$\nwait 3", first.Data);
        Assert.Equal(0, Level(second, "carol", "Extra Life", "carol"));
        Assert.Equal(1, Level(second, "carol", "Extra Life", "bob"));
    }

    [Fact]
    public void OnlyTheCurrentHostsLedgerCounts()
    {
        var native = Start("[Consumable charges]\nHostChargeLedger = false\n", "host alice$\njoin bob$\nwait 3\nbuy bob Extra Life\nwait 3");
        // MoreUpgrades' own team upgrade shares it, as it does without this plugin.
        Assert.Equal(1, Level(native, "bob", "Extra Life", "alice"));
        Run(native, "die bob\nwait 3");
        Assert.Equal(0, Level(native, "alice", "Extra Life", "bob"));

        var lobby = Start("", Three + "buy bob Extra Life\nwait 3");
        var actors = lobby.Server.Actors.ToDictionary(a => a.NickName, a => a.Number);
        // bob is not the master client, so this sync, raised by hand and claiming 5 charges for
        // carol, must leave her at 1.
        lobby.Server.Raise(actors["bob"], 170, new object[] { "BSMUPGRADES_SYNC_2", "charges",
            new object[] { new[] { "playerUpgradeExtra Life" }, new[] { Lobby.Lobby.SteamId("carol") }, new[] { 5 } } }, new[] { actors["carol"] });
        Run(lobby, "wait 1");
        Assert.Equal(1, Level(lobby, "carol", "Extra Life", "carol"));
    }
}
