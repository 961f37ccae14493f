/*
 * Checks TeamPooled handling of vanilla Health, where purchases stay with their buyer but count
 * toward a team total. One test reads each player's levels from every game, including a late
 * joiner's. The other reads the upgrade panel before and after purchases and departures. Both
 * repeat the setup with a host switch turned off to show the difference.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class TeamPooledTests
{
    /// <summary>
    /// The host's config makes Health TeamPooled.
    /// </summary>
    private const string Pooled = "[Upgrade - Vanilla - Health]\nHealth - Handling = TeamPooled\n";

    [Fact]
    public void ContributionsAreRepairedButNeverShared()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", Pooled);
        // Dave joins after the purchases, so his view checks that contributions are repaired for
        // late joiners.
        Run(lobby, "host alice\njoin bob\njoin carol\nwait 3\nbuy bob Health\nbuy bob Health\nbuy carol Health\njoin dave\nwait 3");
        foreach (var viewer in new[] { "alice", "bob", "carol", "dave" })
        {
            Assert.Equal(2, Level(lobby, viewer, "Health", "bob"));
            Assert.Equal(1, Level(lobby, viewer, "Health", "carol"));
            // Alice, who bought nothing, stays at 0 in every game: contributions are copied, never
            // added to others.
            Assert.Equal(0, Level(lobby, viewer, "Health", "alice"));
        }

        var off = new Lobby.Lobby();
        Cfg(off, "alice", Pooled + "[Team effects]\nSynchronizeContributions = false\n");
        Run(off, "host alice\njoin bob\nwait 3\nbuy bob Health\njoin dave\nwait 3");
        Assert.Equal(1, Level(off, "alice", "Health", "bob"));
        // With contribution sync off, the host still sees bob's level, but late-joining dave does
        // not.
        Assert.Equal(0, Level(off, "dave", "Health", "bob"));
    }

    [Fact]
    public void PanelShowsTheConnectedTeamsTotal()
    {
        var lobby = new Lobby.Lobby();
        Cfg(lobby, "alice", Pooled);
        Run(lobby, "host alice\njoin bob\njoin carol\nwait 3");
        // The two-space indent marks a line under a group heading. The team total starts at 0.
        Assert.Contains("carol | panel:   Health: 0", lobby.Run("panel carol"));
        Run(lobby, "buy bob Health\nbuy bob Health\nbuy carol Health\nwait 3");
        // carol's panel stayed open: it was fetched again when the total changed.
        Assert.Contains("carol | panel:   Health: 3", lobby.Run("panel carol"));
        Assert.Contains("alice | panel:   Health: 3", lobby.Run("panel alice"));
        Run(lobby, "leave bob\nwait 3");
        // After bob leaves, only carol's single level is left in the connected total.
        Assert.Contains("carol | panel:   Health: 1", lobby.Run("panel carol"));

        var own = new Lobby.Lobby();
        Cfg(own, "alice", Pooled + "[Display]\nShowTeamPooledLevels = false\n");
        Run(own, "host alice\njoin bob\njoin carol\nwait 3\nbuy bob Health\nbuy carol Health\nwait 3");
        // With pooled display off, carol sees her own level, unindented.
        Assert.Contains("carol | panel: Health: 1", own.Run("panel carol"));
    }
}
