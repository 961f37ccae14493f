/*
 * Starts lobbies and checks startup logging, the config sections each game binds, and how clients
 * adopt the host's rules. It also supplies Run and Count, which the other test classes import. Run
 * feeds a newline-separated script to the lobby one command at a time and collects output lines,
 * each shaped "player | text". Count filters those lines by player and substring. The last test
 * sends forged network events straight through the lobby's server to show they change nothing.
 */
using Xunit;

namespace SharedUpgradesFix.Tests;

public class StartTests
{
    /// <summary>
    /// Each script line goes to lobby.Run in order, and all output lines are flattened into one
    /// list.
    /// </summary>
    internal static List<string> Run(Lobby.Lobby lobby, string script) =>
        script.Split('\n').SelectMany(lobby.Run).ToList();

    /// <summary>
    /// Matches on the "player | " prefix so that a name appearing inside another player's line is
    /// not counted.
    /// </summary>
    internal static int Count(List<string> lines, string player, string text) =>
        lines.Count(line => line.StartsWith(player + " | ") && line.Contains(text));

    [Fact]
    public void EveryGameStartsAndBindsEverySection()
    {
        var lobby = new Lobby.Lobby();
        var lines = Run(lobby, "host alice\njoin bob\nwait 3");
        Assert.Equal(1, Count(lines, "alice", "Standalone upgrade sharing ready"));
        Assert.Equal(1, Count(lines, "bob", "Standalone upgrade sharing ready"));
        var file = File.ReadAllText(Path.Combine(lobby.Data, "bob", "BepInEx", "config", Plugin.Guid + ".cfg"));
        foreach (var section in new[] { "Consumable charges", "Display", "Team effects", "Sharing", "Popups", "Shop", "Debug", "Reconciliation" })
            Assert.Contains("[" + section + "]", file);
        foreach (var id in new[] { "Crouch Rest", "Death Head Battery", "Extra Jump", "Health", "Launch", "Map Player Count", "Range",
                     "Speed", "Stamina", "Strength", "Throw", "Tumble Climb", "Tumble Wings" })
        {
            // Takes the text from this upgrade's header onward. A missing header gives IndexOf −1
            // and Substring throws, which fails the test.
            var section = file.Substring(file.IndexOf("[Upgrade - Vanilla - " + id + "]"));
            foreach (var key in new[] { "Handling", "Allow sharing", "Share limit" })
                Assert.Contains(" - " + key + " = ", section.Substring(0, section.IndexOf("\n[", 1) is var end and > 0 ? end : section.Length));
        }
    }

    [Fact]
    public void ClientAdoptsHostRulesOnceDespiteHeartbeats()
    {
        // Twelve seconds lets repeated heartbeats arrive. Bob must still log adoption only once,
        // with the host's version.
        var lines = Run(new Lobby.Lobby(), "host alice\njoin bob\nwait 12");
        Assert.Equal(1, Count(lines, "bob", "Using current host's upgrade compatibility settings (1.0.1)"));
        Assert.Equal(0, Count(lines, "alice", "Using current host's"));
        Assert.Equal(0, Count(lines, "bob", "Waiting for host"));
    }

    [Fact]
    public void ClientWithoutHostPluginWarnsOnce()
    {
        // Against a vanilla host, bob's warning appears once over eleven seconds, not once per
        // check.
        var lines = Run(new Lobby.Lobby(), "host alice vanilla\njoin bob\nwait 11");
        Assert.Equal(1, Count(lines, "bob", "Waiting for host upgrade settings"));
    }

    [Fact]
    public void NewHostRulesAreAdoptedAfterMigration()
    {
        var lines = Run(new Lobby.Lobby(), "host alice\njoin bob\njoin carol\nwait 3\nleave alice\nwait 3");
        Assert.Equal(2, Count(lines, "carol", "Using current host's upgrade compatibility settings"));
        Assert.Equal(1, Count(lines, "bob", "Using current host's upgrade compatibility settings"));
    }

    [Fact]
    public void ForgedOrMalformedStateIsIgnored()
    {
        var lobby = new Lobby.Lobby();
        Run(lobby, "host alice\njoin bob\njoin carol\nwait 3");
        // Maps nicknames to Photon actor numbers so events can be raised as a given player.
        var actors = lobby.Server.Actors.ToDictionary(a => a.NickName, a => a.Number);
        // Sends the event as from and delivers it only to carol, so only carol's game could be
        // misled.
        void Send(string from, string kind, object payload) =>
            lobby.Server.Raise(actors[from], 170, new object[] { "BSMUPGRADES_SYNC_2", kind, payload }, new[] { actors["carol"] });
        // Targets from a client, and host rules with one flag too many (sharing off), change nothing.
        Send("bob", "targets", new object[] { new[] { "alice", "bob", "carol" }.Select(Lobby.Lobby.SteamId).ToArray(), new[] { "playerUpgradeHealth" }, new[] { 5 } });
        Send("alice", "config", new object[] { 1, "1.0.1", new bool[13], 2f, new string[0], new int[0], new bool[0], new int[0], new bool[0], new int[0] });
        // A real purchase after the forged events shows normal sharing still works in carol's
        // game.
        Run(lobby, "wait 0.5\nbuy bob Health\nwait 0.5");
        // Alice and carol each hold 1 Health from bob's purchase, not the 5 sent in the forged
        // targets.
        Assert.Equal(1, GameUpgradeTests.Level(lobby, "carol", "Health", "alice"));
        Assert.Equal(1, GameUpgradeTests.Level(lobby, "carol", "Health", "carol"));
    }
}
