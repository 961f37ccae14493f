/*
 * Checks the upgrade panel's grouping and layout. Panel starts a host alone with a given config
 * and mods, buys each listed upgrade once, and returns the panel lines with the player prefix
 * stripped. The last returned line is always the layout description.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class UpgradePanelTests
{
    /// <summary>
    /// Vanilla upgrade ids as passed to "buy"; the panel shows them with spaces.
    /// </summary>
    private static readonly string[] Vanilla = { "CrouchRest", "DeathHeadBattery", "ExtraJump", "Health", "Launch", "MapPlayerCount", "Range",
        "Speed", "Stamina", "Strength", "Throw", "TumbleClimb", "TumbleWings" };

    private static List<string> Panel(string cfg, string mods, params string[] upgrades)
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", cfg);
        Run(lobby, $"host alice {mods}\n" + string.Concat(upgrades.Select(u => $"buy alice {u}\n")) + "wait 3");
        // Strips "alice | panel: " so the asserts compare only the panel text.
        return lobby.Run("panel alice").Select(line => line.Substring("alice | panel: ".Length)).ToList();
    }

    [Fact]
    public void PanelGroupsPooledAndPersonalUpgrades()
    {
        const string pooled = "[Upgrade - Vanilla - Health]\nHealth - Handling = TeamPooled\n";
        // SkipLast drops the layout line. Pooled Health sits under its own heading, apart from the
        // personal Stamina.
        Assert.Equal(new[] { "External Map", "  Health: 1", "Personal", "  Stamina: 1" }, Panel(pooled, "", "Health", "Stamina").SkipLast(1));
    }

    [Fact]
    public void PanelFitsBelowStamina()
    {
        Assert.Equal("layout: position 20,-150, columns 1, font size 20", Panel("", "", "Health", "Stamina").Last());
        var twoColumns = Panel("", "", Vanilla);
        // All thirteen vanilla upgrades split into two columns, listed alphabetically from Crouch
        // Rest to Tumble Wings.
        Assert.Equal("layout: position 20,-150 and 260,-150, columns 2, font size 20", twoColumns.Last());
        Assert.Equal(new[] { "Personal", "  Crouch Rest: 1" }, twoColumns.Take(2));
        Assert.Equal("  Tumble Wings: 1", twoColumns[^2]);
        var shrunk = Panel("", "REPOLib MoreUpgrades SLRUpgradePack", Vanilla.Concat(new[] { "Map Zoom", "Item Resist", "Extra Life", "Safe Trigger" }).ToArray());
        // Seventeen upgrades shrink the font below 20 to fit.
        Assert.Equal("layout: position 20,-150 and 260,-150, columns 2, font size 15.151514", shrunk.Last());
        Assert.Equal("layout: position 20,-400, columns 1, font size 20", Panel("[Display]\nFitUpgradePanel = false\n", "", Vanilla).Last());

        // Under a new host with fitting off, the list goes back to where the game put it.
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "bob", "[Display]\nFitUpgradePanel = false\n");
        // Bob's own config turns fitting off. The layout is checked after he becomes host and buys
        // again.
        Run(lobby, "host alice\njoin bob\nwait 3\nbuy bob Health\nwait 3\nleave alice\nwait 3\nbuy bob Stamina\nwait 3");
        Assert.Equal("bob | panel: layout: position 20,-400, columns 1, font size 20", lobby.Run("panel bob").Last());
    }
}
