/*
 * Checks the team-wide effects that the plugin computes for pooled modded upgrades and for the
 * shop. Start writes the host's config, starts three players with the same mods and runs the given
 * script. Effect reads a player's current effect value through the lobby's "effect" command. Each
 * test compares the plugin's pooled result with the mod's native behaviour, with the matching
 * team-effect switch turned off.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class TeamEffectTests
{
    private static Lobby.Lobby Start(string mods, string hostCfg, string script)
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", hostCfg);
        // All three players load the same mods, so the effect can be compared across games.
        Run(lobby, $"host alice {mods}\njoin bob {mods}\njoin carol {mods}\nwait 3\n" + script);
        return lobby;
    }

    private static string Effect(Lobby.Lobby lobby, string player, string upgrade) =>
        lobby.Run($"effect {player} {upgrade}").Single().Split("= ")[1];

    [Fact]
    public void SlrPoolCountsConnectedContributorsByUpgradeId()
    {
        // Bob contributes one level and carol two. Carol then dies, but she stays connected.
        const string script = "buy bob Valuable Density\nbuy carol Valuable Density\nbuy carol Valuable Density\ndie carol\nwait 3";
        var lobby = Start("REPOLib SLRUpgradePack", "", script);
        // Alice bought nothing yet gets the pooled 1.3 from three levels, so carol's contribution
        // still counts after death.
        Assert.Equal("1.3", Effect(lobby, "alice", "Valuable Density"));
        Assert.Equal("1.3", Effect(lobby, "bob", "Valuable Density"));
        Assert.Contains("[Upgrade - Other modded upgrades - Valuable Density]", File.ReadAllText(Path.Combine(lobby.Data, "alice", "BepInEx", "config", Plugin.Guid + ".cfg")));
        // The mod's own count finds only the local player, whose Photon user id alone is known.
        var native = Start("REPOLib SLRUpgradePack", "[Team effects]\nSLRUpgradePack = false\n", script);
        // Natively, alice sees no effect and bob's 1.1 reflects only his own single level.
        Assert.Equal("1", Effect(native, "alice", "Valuable Density"));
        Assert.Equal("1.1", Effect(native, "bob", "Valuable Density"));
    }

    [Fact]
    public void ItemValueSumsTheTeamsContributions()
    {
        var lobby = Start("REPOLib MoreUpgrades", "", "buy bob Item Value\nbuy bob Item Value\nbuy carol Item Value\nwait 3");
        // Pooling leaves alice's own level at 0. The team effect comes from bob's two levels and
        // carol's one.
        Assert.Equal(0, Level(lobby, "alice", "Item Value", "alice"));
        Assert.Equal("1.15", Effect(lobby, "alice", "Item Value"));
        Assert.Equal("1.15", Effect(lobby, "carol", "Item Value"));
        var file = File.ReadAllText(Path.Combine(lobby.Data, "alice", "BepInEx", "config", Plugin.Guid + ".cfg"));
        Assert.Contains("## MoreUpgrades Item Value raises every valuable for the whole team. Automatic uses TeamPooled.", file);

        // With the plugin's team effect off, TeamPooled handling alone gives alice no effect from
        // bob's purchase.
        var native = Start("REPOLib MoreUpgrades", "[Team effects]\nMoreUpgradesItemValue = false\n[Upgrade - MoreUpgrades - Item Value]\nItem Value - Handling = TeamPooled\n",
            "buy bob Item Value\nwait 3");
        Assert.Equal("1", Effect(native, "alice", "Item Value"));
    }

    [Fact]
    public void ItemResistIsPersonalUnlessPooled()
    {
        // Sharing off keeps carol's resist to herself.
        var personal = Start("REPOLib MoreUpgrades", "[Upgrade - MoreUpgrades - Item Resist]\nItem Resist - Allow sharing = false\n", "buy carol Item Resist\nwait 3");
        Assert.Equal("0", Effect(personal, "alice", "Item Resist"));
        Assert.Equal("0.1", Effect(personal, "carol", "Item Resist"));
        var pooled = Start("REPOLib MoreUpgrades", "[Upgrade - MoreUpgrades - Item Resist]\nItem Resist - Handling = TeamPooled\n",
            "buy carol Item Resist\nbuy bob Item Resist\nwait 3");
        // Pooled, carol's and bob's levels add up to 0.2 for every player.
        Assert.Equal("0.2", Effect(pooled, "alice", "Item Resist"));
        Assert.Equal("0.2", Effect(pooled, "carol", "Item Resist"));
    }

    [Fact]
    public void ShopStopsStockingSafeTriggerAtFullChance()
    {
        var lobby = new Lobby.Lobby();
        // A chance of 0.5 per level reaches full chance at the second level. Both players need the
        // setting, as each game reads the mod's config.
        foreach (var player in new[] { "alice", "bob" }) Cfg(lobby, player, "[Safe Trigger]\nChance Per Level = 0.5\n", "SolarAaron.SLRUpgradePack");
        Run(lobby, "host alice REPOLib SLRUpgradePack\njoin bob REPOLib SLRUpgradePack\nwait 3\nbuy bob Safe Trigger");
        // After one purchase, a copy is still stocked.
        Assert.Contains("alice | shop: Item Upgrade Safe Trigger x1", Run(lobby, "wait 3\nshop alice"));
        Assert.Contains($"alice | [Info   :{Plugin.Name}] Shop stock left out Safe Trigger: nobody connected can use another copy.",
            Run(lobby, "buy bob Safe Trigger\nwait 3\nshop alice"));
    }
}
