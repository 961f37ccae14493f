// Stand-in of the game's own types that the plugin names, with the game's behaviour in its
// plainest form: levels live in StatsManager and change only when this game's code changes them.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();

    private void Awake()
    {
        instance = this;
        foreach (var id in PunManager.Upgrades.Keys) dictionaryOfDictionaries["playerUpgrade" + id] = new Dictionary<string, int>();
    }

    public Dictionary<string, int> FetchPlayerUpgrades(string steamId)
    {
        var levels = new Dictionary<string, int>();
        foreach (var pair in dictionaryOfDictionaries)
            if (pair.Key.StartsWith("playerUpgrade") && pair.Value.TryGetValue(steamId, out var level)) levels[pair.Key] = level;
        return levels;
    }

    public void ResetAllStats()
    {
        foreach (var levels in dictionaryOfDictionaries.Values) levels.Clear();
        itemsPurchased.Clear();
    }

    public void LoadGame(string fileName, List<string> playerNames) { }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    /// <summary>Each upgrade's id (its stats key less "playerUpgrade") and the item callback type that raises it.</summary>
    internal static readonly Dictionary<string, string> Upgrades = new()
    {
        ["CrouchRest"] = "ItemUpgradePlayerCrouchRest", ["DeathHeadBattery"] = "ItemUpgradeDeathHeadBattery",
        ["ExtraJump"] = "ItemUpgradePlayerExtraJump", ["Health"] = "ItemUpgradePlayerHealth",
        ["Launch"] = "ItemUpgradePlayerTumbleLaunch", ["MapPlayerCount"] = "ItemUpgradeMapPlayerCount",
        ["Range"] = "ItemUpgradePlayerGrabRange", ["Speed"] = "ItemUpgradePlayerSprintSpeed",
        ["Stamina"] = "ItemUpgradePlayerEnergy", ["Strength"] = "ItemUpgradePlayerGrabStrength",
        ["Throw"] = "ItemUpgradePlayerGrabThrow", ["TumbleClimb"] = "ItemUpgradePlayerTumbleClimb",
        ["TumbleWings"] = "ItemUpgradePlayerTumbleWings",
    };

    private void Awake() => instance = this;

    private static int Add(string id, string steamId, int amount)
    {
        var levels = StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + id];
        levels.TryGetValue(steamId, out var level);
        return levels[steamId] = level + amount;
    }

    public int UpgradePlayerCrouchRest(string steamId, int amount) => Add("CrouchRest", steamId, amount);
    public int UpgradeDeathHeadBattery(string steamId, int amount) => Add("DeathHeadBattery", steamId, amount);
    public int UpgradePlayerExtraJump(string steamId, int amount) => Add("ExtraJump", steamId, amount);
    public int UpgradePlayerHealth(string steamId, int amount) => Add("Health", steamId, amount);
    public int UpgradePlayerTumbleLaunch(string steamId, int amount) => Add("Launch", steamId, amount);
    public int UpgradeMapPlayerCount(string steamId, int amount) => Add("MapPlayerCount", steamId, amount);
    public int UpgradePlayerGrabRange(string steamId, int amount) => Add("Range", steamId, amount);
    public int UpgradePlayerSprintSpeed(string steamId, int amount) => Add("Speed", steamId, amount);
    public int UpgradePlayerEnergy(string steamId, int amount) => Add("Stamina", steamId, amount);
    public int UpgradePlayerGrabStrength(string steamId, int amount) => Add("Strength", steamId, amount);
    public int UpgradePlayerThrowStrength(string steamId, int amount) => Add("Throw", steamId, amount);
    public int UpgradePlayerTumbleClimb(string steamId, int amount) => Add("TumbleClimb", steamId, amount);
    public int UpgradePlayerTumbleWings(string steamId, int amount) => Add("TumbleWings", steamId, amount);
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string steamID, playerName;
}

public static class SemiFunc
{
    public enum itemType { item_upgrade }

    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.Avatars.Where(a => a != null).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetAll().FirstOrDefault(a => a.photonView.IsMine);
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamId) => PlayerGetAll().FirstOrDefault(a => a.steamID == steamId);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId) => PlayerGetAll().FirstOrDefault(a => a.photonView.ViewID == viewId);
    public static string PlayerGetSteamID(PlayerAvatar avatar) => avatar.steamID;
    public static string PlayerGetName(PlayerAvatar avatar) => avatar.playerName;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
    public static int StatGetItemsPurchased(string itemName) => StatsManager.instance.itemsPurchased.TryGetValue(itemName, out var n) ? n : 0;
}

/// <summary>Starts the game's managers and keeps one avatar per player in the room.</summary>
public class GameDirector : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> Avatars = new();
    internal static string SaveFolder;

    public static void Boot(string saveFolder)
    {
        SaveFolder = saveFolder;
        var managers = new GameObject("Managers");
        managers.AddComponent<StatsManager>();
        managers.AddComponent<PunManager>();
        managers.AddComponent<GameDirector>();
    }

    private void Update()
    {
        var players = PhotonNetwork.PlayerList;
        foreach (var gone in Avatars.Where(a => a != null && !players.Contains(a.photonView.Owner)).ToArray()) Destroy(gone.gameObject);
        Avatars.RemoveAll(a => a == null);
        foreach (var player in players.Where(p => Avatars.All(a => a.photonView.Owner != p)))
        {
            var body = new GameObject("Player " + player.NickName);
            var view = body.AddComponent<PhotonView>();
            view.ViewID = player.ActorNumber * 1000 + 1;
            view.Owner = player;
            var avatar = body.AddComponent<PlayerAvatar>();
            avatar.photonView = view;
            avatar.steamID = player.UserId;
            avatar.playerName = player.NickName;
            Avatars.Add(avatar);
        }
    }
}

public class Item : Object
{
    public SemiFunc.itemType itemType;
    public bool maxPurchase;
    public int maxPurchaseAmount, maxAmountInShop;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true;
    public void PlayerUpgrade() { }
}

public class ShopManager : MonoBehaviour
{
    public void GetAllItemsFromStatsManager() { }
}

public class UpgradeStand : MonoBehaviour
{
    public void GetWeightedUpgradeExcluding() { }
}

/// <summary>The upgrade panel: one line per upgrade the local player holds.</summary>
public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public TextMeshProUGUI upgradesText;

    private void Awake()
    {
        instance = this;
        upgradesText = gameObject.AddComponent<TextMeshProUGUI>();
    }

    public void Fetch()
    {
        var levels = StatsManager.instance.FetchPlayerUpgrades(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal()));
        upgradesText.text = string.Join("\n", levels.Where(l => l.Value > 0).Select(l => GetUpgradeDisplayName(l.Key) + ": " + l.Value));
    }

    public string GetUpgradeDisplayName(string key) =>
        string.Concat(key.Substring("playerUpgrade".Length).Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
