/*
 * Runs a scripted multiplayer session inside one process. Run parses a command line and drives
 * each player's game by reflection through Game.Call, Read and Write, which reach static members
 * in that game's own load context. Game log lines and command output both go through Print, so Run
 * returns them in the order they occurred. Every game receives the same RoomServer instance in
 * Join, so all of them meet in one room. A session must start with host; join then needs an open
 * room, and every other command needs its named player to be playing.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using PhotonServer;

namespace Lobby;

/// <summary>
/// Does the hosts' part: starts each player's game in its own load context (own statics, as on its
/// own machine; Harmony and the room server shared), runs frames and reads commands.
/// </summary>
public sealed class Lobby
{
    /// <summary>
    /// The wait command runs Math.Round(seconds / FrameSeconds) steps, so "wait 1" steps every game
    /// 10 times by 0.1, and "wait 0.04" rounds to 0 steps.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    private readonly RoomServer _server = new();
    /// <summary>The room server its games share, for a test that hands it a message directly.</summary>
    public RoomServer Server => _server;
    /// <summary>
    /// Keyed by player name; a player is added only after boot, plugin loading and Join have all
    /// returned, and is removed by leave.
    /// </summary>
    private readonly Dictionary<string, Game> _games = new();
    /// <summary>
    /// Cleared at the start of each Run; Print adds to it under a lock.
    /// </summary>
    private readonly List<string> _printed = new();
    /// <summary>
    /// Each buy increments this before use, so the first purchase gets view id 5001, and every game
    /// builds its item with that same id.
    /// </summary>
    private int _nextItem = 5000;
    private readonly TextWriter _output;
    public string Data { get; }

    // The plugin falls back to any loaded assembly named REPOLib when its game has no REPOLib plugin.
    // In one process that search would reach another game's; an idle copy loaded here comes first.
    static Lobby() => AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "REPOLib.dll"));

    public Lobby(string data = null, TextWriter output = null)
    {
        // Each player's BepInEx config and saves live under Data/name, so a fresh temporary folder
        // means no earlier config or save carries over.
        Data = data ?? Directory.CreateTempSubdirectory("lobby").FullName;
        _output = output;
    }

    /// <summary>Runs one command line and returns what it printed, game logs included.</summary>
    public List<string> Run(string line)
    {
        _printed.Clear();
        // Text after '#' is dropped, and repeated spaces give no empty words. For example, "buy p1
        // Health  # note" gives ["buy","p1","Health"], and rest, which joins the words from the
        // third one on, is "Health".
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new List<string>();
        var rest = string.Join(' ', words.Skip(2));
        try
        {
            switch (words[0])
            {
                // For host and join, the words after the player name are the mods to load.
                case "host" or "join": Start(words[1], words.Skip(2).ToArray(), words[0] == "host"); break;
                case "leave": Leave(words[1]); break;
                case "wait":
                    // Invariant parsing reads "0.5" the same in every locale; the ToArray snapshot
                    // means a step cannot change the set being iterated.
                    for (int i = 0; i < Math.Round(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) / FrameSeconds); i++)
                        foreach (var game in _games.Values.ToArray()) game.Call("UnityEngine", "UnityEngine.Frame", "Step", FrameSeconds);
                    break;
                case "levels": Levels(Get(words[1]), rest); break;
                case "buy":
                    // Get throws for an unknown buyer before _nextItem moves or any game runs.
                    Get(words[1]);
                    _nextItem++;
                    // OrderBy on a bool puts false first, so the buyer's game runs before the
                    // rest. If it has no such upgrade, the exception stops the loop before any
                    // other game has bought.
                    foreach (var game in _games.Values.OrderBy(g => g.Name != words[1]))
                        if (!(bool)game.Call("Assembly-CSharp", "GameDirector", "Buy", SteamId(words[1]), rest, _nextItem) && game.Name == words[1])
                            throw new LobbyException("no upgrade " + rest + " in " + words[1] + "'s game");
                    break;
                case "shop":
                    foreach (var item in (List<string>)Get(words[1]).Call("Assembly-CSharp", "ShopManager", "Stock")) Print(words[1] + " | shop: " + item);
                    break;
                case "stand": Print(words[1] + " | stand: " + Get(words[1]).Call("Assembly-CSharp", "UpgradeStand", "Reroll")); break;
                case "panel":
                    foreach (var text in ((string)Get(words[1]).Call("Assembly-CSharp", "GameDirector", "Panel")).Split('\n')) Print(words[1] + " | panel: " + text);
                    break;
                case "die":
                    Get(words[1]);
                    foreach (var game in _games.Values.OrderBy(g => g.Name != words[1])) game.Call("Assembly-CSharp", "GameDirector", "Die", SteamId(words[1]));
                    break;
                case "effect":
                    var value = (float)Get(words[1]).Call("Assembly-CSharp", "GameDirector", "Effect", SteamId(words[1]), rest);
                    Print($"{words[1]} | effect: {rest} = {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    break;
                case "hit":
                    Get(words[1]);
                    // Only games that loaded the WesleysEnemies assembly take part, the hitter's
                    // game first, and each one prints its own health result.
                    foreach (var game in _games.Values.OrderBy(g => g.Name != words[1]).Where(g => g.Assemblies.Any(a => a.GetName().Name == "WesleysEnemies")))
                        Print($"{game.Name} | health: " + game.Call("WesleysEnemies", "WesleysEnemies.VoodooDoll", "HitBy", SteamId(words[1])));
                    break;
                case "save": Get(words[1]).Call("Assembly-CSharp", "GameDirector", "Save"); break;
                case "load": Get(words[1]).Call("Assembly-CSharp", "GameDirector", "Load"); break;
                case "reset": Get(words[1]).Call("Assembly-CSharp", "GameDirector", "Reset"); break;
                case "screen":
                    // Distinct drops repeated lines but keeps the order in which they were first
                    // drawn.
                    foreach (var text in ((List<string>)Get(words[1]).Read("UnityEngine", "UnityEngine.GUI", "Drawn")).Distinct()) Print(words[1] + " | " + text);
                    break;
                default: Print("unknown command: " + words[0]); break;
            }
        }
        catch (Exception e)
        {
            // An IndexOutOfRangeException can only come from a missing words[n]. GetBaseException
            // unwraps the TargetInvocationException that reflection adds, so the game's own
            // message is printed.
            Print("error: " + (e is IndexOutOfRangeException ? "missing argument" : e.GetBaseException().Message));
        }
        // A copy, because the next Run clears _printed.
        return new List<string>(_printed);
    }

    private void Print(string text)
    {
        lock (_printed) _printed.Add(text);
        _output?.WriteLine(text);
    }

    private Game Get(string name) => _games.TryGetValue(name, out var game) ? game : throw new LobbyException(name + " is not playing");

    /// <summary>
    /// 32-bit FNV-1a over the name's UTF-16 chars, with uint arithmetic wrapping. D10 pads the
    /// hash, so every id has 17 digits, and the same name gives the same id in every game.
    /// </summary>
    public static string SteamId(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name) hash = (hash ^ c) * 16777619;
        return "7656119" + hash.ToString("D10");
    }

    private void Start(string name, string[] mods, bool host)
    {
        if (_games.ContainsKey(name)) throw new LobbyException(name + " is already playing");
        // The server's actor count decides: host only into an empty room, join only into one that
        // has actors.
        if (host != (_server.Actors.Count == 0)) throw new LobbyException(host ? "the room is already open" : "no room to join");
        var game = new Game(name);
        var folder = Path.Combine(Data, name);
        // Both are set before any plugin loads, because the BaseUnityPlugin constructor reads
        // Paths.ConfigPath and its logger writes to Sink.
        game.Write("BepInEx", "BepInEx.Paths", "ConfigPath", Path.Combine(folder, "BepInEx", "config"));
        game.Write("BepInEx", "BepInEx.Logging.ManualLogSource", "Sink", (Action<string>)(text => Print(name + " | " + text)));
        game.Call("Assembly-CSharp", "GameDirector", "Boot", Path.Combine(folder, "saves"));
        // A lone "vanilla" skips the chainloader, so not even SharedUpgradesFix loads. Otherwise
        // SharedUpgradesFix goes first; "host p1" with no mods loads it alone, and "host p1
        // MoreUpgrades" loads both from this game's copies.
        if (mods is not ["vanilla"])
            game.Call("BepInEx", "BepInEx.Bootstrap.Chainloader", "Start",
                (object)mods.Prepend("SharedUpgradesFix").Select(game.PathOf).ToArray());
        game.Call("Assembly-CSharp", "GameDirector", "Join", _server, name, SteamId(name));
        _games[name] = game;
    }

    private void Leave(string name)
    {
        var game = Get(name);
        // The game leaves the room before its frame loop quits, and only then is it dropped from
        // _games.
        game.Call("Photon", "Photon.Pun.PhotonNetwork", "LeaveRoom");
        game.Call("UnityEngine", "UnityEngine.Frame", "Quit");
        _games.Remove(name);
    }

    private void Levels(Game game, string upgrade)
    {
        var stats = game.Read("Assembly-CSharp", "StatsManager", "instance");
        // The field is read by reflection because StatsManager in this game's context is a
        // different type from any this assembly could name. The SortedDictionary cast works
        // because the game's Load returns null for System assemblies, so those types are shared.
        var all = (SortedDictionary<string, Dictionary<string, int>>)stats.GetType().GetField("dictionaryOfDictionaries").GetValue(stats);
        // A level key that matches some actor's UserId prints as that actor's NickName; any other
        // key prints as it is.
        var names = _server.Actors.ToDictionary(a => a.UserId, a => a.NickName);
        // An empty upgrade lists every key starting with "playerUpgrade"; otherwise only the one
        // exact key is listed.
        foreach (var pair in all.Where(p => upgrade == "" ? p.Key.StartsWith("playerUpgrade") : p.Key == "playerUpgrade" + upgrade))
            foreach (var level in pair.Value)
                Print($"{game.Name} | {pair.Key} {names.GetValueOrDefault(level.Key, level.Key)} = {level.Value}");
    }

    private sealed class LobbyException(string message) : Exception(message);
}

/// <summary>One player's game: the stand-ins, the plugin and the mods loaded in a context of their own.</summary>
internal sealed class Game(string name) : AssemblyLoadContext(name)
{
    /// <summary>
    /// Only these names load from this game's copies. Load returns null for every other name, so
    /// those resolve in the default context and are shared by all games.
    /// </summary>
    private static readonly HashSet<string> Own = new()
    {
        "BepInEx", "UnityEngine", "Photon", "Assembly-CSharp", "SharedUpgradesFix", "REPOLib", "MoreUpgrades", "SLRUpgradePack", "WesleysEnemies"
    };

    /// <summary>
    /// Holds this game's rewritten copies; one folder per Game.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("game").FullName;

    /// <summary>
    /// Harmony finds a patch method again by its module's id and token, so games in one process must
    /// not share module ids: each game loads copies of the assemblies with an id of its own.
    /// </summary>
    public string PathOf(string assembly)
    {
        var copy = Path.Combine(_folder, assembly + ".dll");
        // A copy already made is reused, so each assembly gets one new id per game, and a second
        // load request finds the same file.
        if (File.Exists(copy)) return copy;
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        byte[] id;
        using (var reader = new PEReader(new MemoryStream(bytes)))
        {
            var metadata = reader.GetMetadataReader();
            // The module's MVID is read from metadata. Every occurrence of its 16 bytes in the
            // file is then overwritten with one new GUID, and the loop ends when no occurrence
            // remains.
            id = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
        }
        var fresh = Guid.NewGuid().ToByteArray();
        for (int at; (at = bytes.AsSpan().IndexOf(id)) >= 0;) fresh.CopyTo(bytes, at);
        File.WriteAllBytes(copy, bytes);
        return copy;
    }

    protected override Assembly Load(AssemblyName assembly) =>
        Own.Contains(assembly.Name) ? LoadFromAssemblyPath(PathOf(assembly.Name)) : null;

    /// <summary>
    /// throwOnError is true, so a misspelled type name raises an error that Run prints, rather than
    /// yielding null.
    /// </summary>
    private Type Type(string assembly, string type) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type, true);

    public object Call(string assembly, string type, string method, params object[] args) =>
        Type(assembly, type).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    public object Read(string assembly, string type, string member)
    {
        var found = Type(assembly, type);
        // A public static field is tried first, then a property. A field that holds null also
        // falls through to the property lookup.
        return found.GetField(member)?.GetValue(null) ?? found.GetProperty(member)?.GetValue(null);
    }

    public void Write(string assembly, string type, string member, object value)
    {
        var found = Type(assembly, type);
        // A public static field is set when one exists; otherwise the property of that name is
        // set.
        if (found.GetField(member) is { } field) field.SetValue(null, value);
        else found.GetProperty(member)!.SetValue(null, value);
    }
}
