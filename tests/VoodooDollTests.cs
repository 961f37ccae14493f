/*
 * Checks the Voodoo doll handling that applies when WesleysEnemies is loaded, and that a lobby
 * without that mod logs nothing about it. Both games' health lines are compared. Turning
 * ReverseDamage off in every player's config shows the native result.
 */
using Xunit;
using static SharedUpgradesFix.Tests.GameUpgradeTests;
using static SharedUpgradesFix.Tests.StartTests;

namespace SharedUpgradesFix.Tests;

public class VoodooDollTests
{
    [Fact]
    public void HitOnTheDollHurtsTheHitter()
    {
        var lobby = new Lobby.Lobby();
        var lines = Run(lobby, "host alice WesleysEnemies\njoin bob WesleysEnemies\nwait 1\nhit bob");
        // By default the hit costs bob 10 and leaves alice whole, and both games agree.
        Assert.Contains("alice | health: alice 100, bob 90", lines);
        Assert.Contains("bob | health: alice 100, bob 90", lines);

        var native = new Lobby.Lobby();
        foreach (var player in new[] { "alice", "bob" }) Cfg(native, player, "[Voodoo doll]\nReverseDamage = false\n");
        // With ReverseDamage off, alice takes the 10 instead.
        Assert.Contains("bob | health: alice 90, bob 100", Run(native, "host alice WesleysEnemies\njoin bob WesleysEnemies\nwait 1\nhit bob"));
    }

    [Fact]
    public void WithoutWesleysEnemiesNothingIsSaid()
    {
        var lines = Run(new Lobby.Lobby(), "host alice\nwait 1");
        Assert.Contains(lines, line => line.Contains("Standalone upgrade sharing ready"));
        // Startup still completes, but nothing mentions the doll or logs a warning.
        Assert.DoesNotContain(lines, line => line.Contains("Voodoo") || line.Contains("[Warning"));
    }
}
