/*
 * Checks upgrade sharing across a scripted Lobby and supplies the helpers that ChargeLedgerTests
 * also uses. Each test writes config files with Cfg, runs a script, and reads back through Level
 * what one game holds for one player. The cases cover sharing on purchase, catch-up for late
 * joiners under the host's per-upgrade settings, the host's sharing switch, popups, import of
 * legacy settings, shop filtering and loading a save.
 */
using Xunit;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class GameUpgradeTests
{
    /// <summary>
    /// Overwrites guid.cfg in the player's BepInEx config folder under the lobby's data folder,
    /// creating the folders when they are absent; the default guid targets this plugin.
    /// </summary>
    internal static void Cfg(Lobby.Lobby lobby, string player, string text, string guid = Plugin.Guid)
    {
        var folder = Directory.CreateDirectory(Path.Combine(lobby.Data, player, "BepInEx", "config")).FullName;
        File.WriteAllText(Path.Combine(folder, guid + ".cfg"), text);
    }

    /// <summary>The level that viewer's game holds for player, 0 when it holds none.</summary>
    internal static int Level(Lobby.Lobby lobby, string viewer, string upgrade, string player) =>
        lobby.Run($"levels {viewer} {upgrade}").Where(l => l.StartsWith($"{viewer} | playerUpgrade{upgrade} {player} = "))
            .Select(l => int.Parse(l.Split("= ")[1])).SingleOrDefault();

    /// <summary>
    /// Every viewer is checked against every player, own levels included, so three players make
    /// nine checks.
    /// </summary>
    internal static void AssertEveryGame(Lobby.Lobby lobby, string upgrade, int level, params string[] players)
    {
        foreach (var viewer in players)
            foreach (var player in players)
                Assert.True(level == Level(lobby, viewer, upgrade, player), $"{viewer}'s game: {player} {upgrade} != {level}");
    }

    [Fact]
    public void BuyingSharesWithEveryoneOnce()
    {
        var lobby = new Lobby.Lobby();
        // No mod list follows the names, unlike the scripts in ChargeLedgerTests.
        Run(lobby, "host alice\njoin bob\njoin carol\nwait 3\nbuy bob Health\nwait 3");
        AssertEveryGame(lobby, "Health", 1, "alice", "bob", "carol");
        Run(lobby, "buy carol Health\nwait 3");
        AssertEveryGame(lobby, "Health", 2, "alice", "bob", "carol");
    }

    [Fact]
    public void CatchUpFollowsTheHostsPerUpgradeSettings()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", "[Upgrade - Vanilla - Health]\nHealth - Share limit = 1\n[Upgrade - Vanilla - Stamina]\nStamina - Allow sharing = false\n"
            + "[Upgrade - Vanilla - Speed]\nSpeed - Handling = Consumable\n");
        Cfg(lobby, "bob", "[Upgrade - Vanilla - Stamina]\nStamina - Allow sharing = true\n");
        // Dave joins only after the purchases, so his levels come from catch-up: the share limit
        // holds his Health at 1 while bob has 2.
        Run(lobby, "host alice\njoin bob\nwait 3\nbuy bob Health\nbuy bob Health\nbuy bob Stamina\nbuy bob Speed\njoin dave\nwait 3");
        foreach (var viewer in new[] { "alice", "bob", "dave" })
        {
            Assert.Equal(2, Level(lobby, viewer, "Health", "bob"));
            Assert.Equal(1, Level(lobby, viewer, "Health", "dave"));
            Assert.Equal(0, Level(lobby, viewer, "Stamina", "alice"));
            Assert.Equal(0, Level(lobby, viewer, "Speed", "alice"));
        }
        // The host's Stamina setting overrides bob's own, so only bob, the buyer, holds it.
        Assert.Equal(1, Level(lobby, "alice", "Stamina", "bob"));
    }

    [Fact]
    public void SharingOffOnTheHostTurnsItOffEverywhere()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", "[Sharing]\nEnabled = false\n");
        Run(lobby, "host alice\njoin bob\nwait 3\nbuy bob Health\nwait 3");
        Assert.Equal(0, Level(lobby, "bob", "Health", "alice"));
        Assert.Equal(1, Level(lobby, "alice", "Health", "bob"));
    }

    [Fact]
    public void ReceiversSeeSharePopups()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "carol", "[Popups]\nShowSharePopups = false\n");
        Run(lobby, "host alice\njoin bob\njoin carol\njoin dave\nwait 3\nbuy bob Health\nwait 1");
        Assert.Contains("alice | bob shared Health", lobby.Run("screen alice"));
        Assert.Contains("dave | bob shared Health", lobby.Run("screen dave"));
        // The buyer gets no popup for his own purchase, and carol has popups turned off locally.
        Assert.Empty(lobby.Run("screen bob"));
        Assert.Empty(lobby.Run("screen carol"));
        Run(lobby, "wait 4");
        Assert.Empty(lobby.Run("screen dave"));

        var quiet = new Lobby.Lobby();
        Cfg(quiet, "alice", "[Popups]\nSendSharePopups = false\n");
        Run(quiet, "host alice\njoin bob\njoin carol\nwait 3\nbuy bob Health\nwait 1");
        // The host's SendSharePopups off silences popups even for a player who left them on.
        Assert.Empty(quiet.Run("screen carol"));
    }

    [Fact]
    public void LegacySettingsAreImportedOnce()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", "[Overrides]\nTreatAsTeamPooled = Health\nNeverTreatAsTeamPooled = Speed\n[Reconciliation]\nExcludedUpgrades = Stamina\nCheckSeconds = 5\n",
            Plugin.LegacyGuid);
        Assert.Equal(1, Count(Run(lobby, "host alice\nwait 1"), "alice", "Imported upgrade choices from " + Plugin.LegacyGuid + ".cfg"));
        var file = File.ReadAllText(Path.Combine(lobby.Data, "alice", "BepInEx", "config", Plugin.Guid + ".cfg"));
        // The legacy choices map into this plugin's file: TreatAsTeamPooled to TeamPooled,
        // NeverTreatAsTeamPooled to SharedPermanent, ExcludedUpgrades to Consumable, and any other
        // upgrade to Automatic.
        foreach (var line in new[] { "CheckSeconds = 5", "Health - Handling = TeamPooled", "Speed - Handling = SharedPermanent", "Stamina - Handling = Consumable", "Range - Handling = Automatic" })
            Assert.Contains(line, file);
        // Starting again with the new file in place must not import a second time.
        Assert.Equal(0, Count(Run(lobby, "leave alice\nhost alice\nwait 1"), "alice", "Imported"));
    }

    [Fact]
    public void ShopLeavesOutWhatNobodyCanUse()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", "[Shop]\nShopStopsAtLevel = Health=1\nExtraOneAndDoneUpgrades = Speed\n[Debug]\nDebugLogging = true\n");
        // Shared purchases give both players Health 1, Speed and Map Player Count, reaching the
        // host's limits, while Launch and Death Head Battery stay stocked at 2.
        Run(lobby, "host alice\njoin bob\nwait 3\nbuy bob MapPlayerCount\nbuy bob Health\nbuy bob Speed\nbuy bob Launch\nwait 3");
        var shop = lobby.Run("shop alice");
        Assert.Contains(shop, l => l.Contains("Shop stock left out Health, Map Player Count, Speed: nobody connected can use another copy."));
        Assert.DoesNotContain(shop, l => l.Contains("shop: Item Upgrade Map Player Count") || l.Contains("shop: Item Upgrade Health"));
        Assert.Contains("alice | shop: Item Upgrade Death Head Battery x2", shop);
        Assert.Contains("alice | shop: Item Upgrade Launch x2", shop);
        Assert.Contains(lobby.Run("stand alice"), l => l.Contains("[debug] Upgrade stand reroll left out Health, Map Player Count, Speed"));
        // Only the host's shop is filtered; bob's game still stocks Health.
        Assert.Contains("bob | shop: Item Upgrade Health x2", lobby.Run("shop bob"));
        // A new player can use them again, so the limits the filter set must have been undone.
        Run(lobby, "join carol\nwait 0.1");
        Assert.Contains("alice | shop: Item Upgrade Health x1", lobby.Run("shop alice"));
    }

    [Fact]
    public void LoadingASaveOrANewRunDropsTheHostsTargets()
    {
        var lobby = new Lobby.Lobby();
        // Trace: level 1 is saved, a second buy makes 2, and loading the save must bring alice
        // back to 1.
        Run(lobby, "host alice\nbuy alice Health\nsave alice\nbuy alice Health\nload alice\nwait 5");
        Assert.Equal(1, Level(lobby, "alice", "Health", "alice"));
        // reset starts a new run, so the one purchase after it gives 1, not 2.
        Run(lobby, "reset alice\nwait 5\nbuy alice Health\nwait 3");
        Assert.Equal(1, Level(lobby, "alice", "Health", "alice"));
    }
}
