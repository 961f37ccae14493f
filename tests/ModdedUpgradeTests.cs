/*
 * Runs lobbies where players load REPOLib and MoreUpgrades, and checks how the plugin treats that
 * mod's upgrades. Modded writes each player's MoreUpgrades config and the host's plugin config,
 * then scripts the host, the joins and a short wait. Each test then scripts purchases and reads
 * levels through the helpers shared from GameUpgradeTests and StartTests. The tests cover the
 * config sections written for modded upgrades, the host's switch for modded sharing, the mod's own
 * level cap, and how the plugin works alongside MoreUpgrades' own team upgrades.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class ModdedUpgradeTests
{
    /// <summary>
    /// The leading space is needed because this is appended straight after a player name in
    /// "host"/"join" commands.
    /// </summary>
    internal const string Mods = " REPOLib MoreUpgrades";

    internal static Lobby.Lobby Modded(string hostCfg = "", string moreCfg = "", params string[] players)
    {
        var lobby = new Lobby.Lobby();
        foreach (var player in players)
        {
            // Every player gets the same MoreUpgrades settings, because the mod's limits and team
            // options are read in each game.
            Cfg(lobby, player, moreCfg, "bulletbot.moreupgrades");
            // Only the first name, the host, gets hostCfg, since the host's sharing rules are the
            // ones clients adopt.
            if (player == players[0]) Cfg(lobby, player, hostCfg);
        }
        // For ("alice", "bob") this builds "host alice REPOLib MoreUpgrades\njoin bob REPOLib
        // MoreUpgrades\nwait 3".
        Run(lobby, string.Join("\n", players.Select((p, i) => (i == 0 ? "host " : "join ") + p + Mods)) + "\nwait 3");
        return lobby;
    }

    [Fact]
    public void ModdedUpgradesGetTheirOwnSections()
    {
        var lobby = Modded("", "", "alice");
        var file = File.ReadAllText(Path.Combine(lobby.Data, "alice", "BepInEx", "config", Plugin.Guid + ".cfg"));
        foreach (var name in new[] { "Map Zoom", "Item Value", "Item Resist", "Extra Life" })
            Assert.Contains($"[Upgrade - MoreUpgrades - {name}]", file);
        // The default share limit is written as 0 for a modded upgrade.
        Assert.Contains("Map Zoom - Share limit = 0", file);
    }

    [Fact]
    public void ModdedPurchasesAreSharedUnlessTheHostSaysNo()
    {
        var lobby = Modded("", "", "alice", "bob", "carol");
        Run(lobby, "buy bob Map Zoom\nwait 3");
        AssertEveryGame(lobby, "Map Zoom", 1, "alice", "bob", "carol");

        // With modded sharing turned off by the host, bob's Map Zoom should stay in his own game
        // while his vanilla Health still reaches alice.
        var personal = Modded("[Sharing]\nShareModdedUpgrades = false\n", "", "alice", "bob");
        Run(personal, "buy bob Map Zoom\nbuy bob Health\nwait 3");
        Assert.Equal(0, Level(personal, "bob", "Map Zoom", "alice"));
        Assert.Equal(1, Level(personal, "alice", "Map Zoom", "bob"));
        Assert.Equal(1, Level(personal, "bob", "Health", "alice"));
    }

    [Fact]
    public void SharingStopsAtTheModsMaximum()
    {
        var lobby = Modded("", "[Map Zoom]\nMax Level = 2\n", "alice", "bob");
        // Bob buys twice and alice once, so the shared level would reach 3. The mod's Max Level of
        // 2 caps it, and carol, who joins late, is repaired up to the same 2.
        Run(lobby, "buy bob Map Zoom\nbuy bob Map Zoom\nbuy alice Map Zoom\nwait 3\njoin carol" + Mods + "\nwait 3");
        AssertEveryGame(lobby, "Map Zoom", 2, "alice", "bob", "carol");
    }

    [Fact]
    public void MoreUpgradesSharesOnlyWhatThePluginDoesNot()
    {
        // MoreUpgrades is told to run its own team sharing for both upgrades. For Map Zoom it also
        // syncs host upgrades.
        const string teamUpgrades = "[Map Zoom]\nAllow Team Upgrades = true\nSync Host Upgrades = true\n[Item Value]\nAllow Team Upgrades = true\n";
        // The plugin still shares Map Zoom but is told to leave Item Value alone. Each upgrade
        // must end at exactly 1 everywhere, with no copy counted twice.
        var lobby = Modded("[Upgrade - MoreUpgrades - Item Value]\nItem Value - Allow sharing = false\n", teamUpgrades, "alice", "bob", "carol");
        Run(lobby, "buy bob Map Zoom\nbuy carol Item Value\nwait 3");
        AssertEveryGame(lobby, "Map Zoom", 1, "alice", "bob", "carol");
        AssertEveryGame(lobby, "Item Value", 1, "alice", "bob", "carol");

        var waiting = new Lobby.Lobby();
        Cfg(waiting, "bob", teamUpgrades, "bulletbot.moreupgrades");
        // The host runs vanilla, so bob's purchase must not reach alice even though bob's
        // MoreUpgrades config asks for team upgrades.
        Run(waiting, "host alice vanilla\njoin bob" + Mods + "\nwait 1\nbuy bob Map Zoom\nwait 1");
        Assert.Equal(1, Level(waiting, "bob", "Map Zoom", "bob"));
        Assert.Equal(0, Level(waiting, "bob", "Map Zoom", "alice"));
    }
}
