using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class UpgradePanelTests
{
    private static readonly string[] Vanilla = { "CrouchRest", "DeathHeadBattery", "ExtraJump", "Health", "Launch", "MapPlayerCount", "Range",
        "Speed", "Stamina", "Strength", "Throw", "TumbleClimb", "TumbleWings" };

    private static List<string> Panel(string cfg, string mods, params string[] upgrades)
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", cfg);
        Run(lobby, $"host alice {mods}\n" + string.Concat(upgrades.Select(u => $"buy alice {u}\n")) + "wait 3");
        return lobby.Run("panel alice").Select(line => line.Substring("alice | panel: ".Length)).ToList();
    }

    [Fact]
    public void PanelGroupsPooledAndPersonalUpgrades()
    {
        const string pooled = "[Upgrade - Vanilla - Health]\nHealth - Handling = TeamPooled\n";
        Assert.Equal(new[] { "External Map", "  Health: 1", "Personal", "  Stamina: 1" }, Panel(pooled, "", "Health", "Stamina").SkipLast(1));
        Assert.Equal(new[] { "Health: 1", "Stamina: 1" }, Panel(pooled + "[Display]\nShowTeamPooledLevels = false\n", "", "Health", "Stamina").SkipLast(1));
    }

    [Fact]
    public void PanelFitsBelowStamina()
    {
        Assert.Equal("layout: position 20,-150, columns 1, font size 20", Panel("", "", "Health", "Stamina").Last());
        var twoColumns = Panel("", "", Vanilla);
        Assert.Equal("layout: position 20,-150, columns 2, font size 20", twoColumns.Last());
        Assert.Equal("  Crouch Rest: 1", twoColumns[1]);
        var shrunk = Panel("", "REPOLib MoreUpgrades SLRUpgradePack", Vanilla.Concat(new[] { "Map Zoom", "Item Resist", "Extra Life", "Safe Trigger" }).ToArray());
        Assert.Equal("layout: position 20,-150, columns 2, font size 15.151514", shrunk.Last());
        Assert.Equal("layout: position 20,-400, columns 1, font size 20", Panel("[Display]\nFitUpgradePanel = false\n", "", Vanilla).Last());
    }
}
