// Stand-in of the game's own types that the plugin names, with the game's behaviour in its
// plainest form: levels live in StatsManager and change only when this game's code changes them.
// Methods the plugin patches call no member of a generic type over a game or mod type (such as
// List<Item>): Harmony's copy of such a method resolves those members by name, once for every
// game in the process, so each game would reach the first game's types. That includes the
// constructor of a delegate such as Func<Item, bool> that a lambda makes.
using System;
using System.Collections.Generic;
using System.IO;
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

    internal Item[] Items() => itemDictionary.Values.ToArray();

    private void Awake()
    {
        instance = this;
        foreach (var id in PunManager.Upgrades.Keys)
        {
            dictionaryOfDictionaries["playerUpgrade" + id] = new Dictionary<string, int>();
            // Map Player Count is one-and-done; Death Head Battery stops at two purchases.
            AddItem(id, 3, id is "MapPlayerCount" or "DeathHeadBattery", id == "MapPlayerCount" ? 1 : 2);
        }
    }

    public void AddItem(string id, int inShop, bool maxPurchase = false, int maxPurchaseAmount = 0)
    {
        var name = "Item Upgrade " + GameDirector.Spaced(id);
        itemDictionary[name] = new Item
        {
            name = name, itemType = SemiFunc.itemType.item_upgrade, maxAmountInShop = inShop,
            maxPurchase = maxPurchase, maxPurchaseAmount = maxPurchaseAmount
        };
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

    public void SaveGame(string fileName)
    {
        Directory.CreateDirectory(GameDirector.SaveFolder);
        File.WriteAllLines(Path.Combine(GameDirector.SaveFolder, fileName),
            dictionaryOfDictionaries.SelectMany(d => d.Value.Select(level => $"{d.Key}\t{level.Key}\t{level.Value}")));
    }

    public void LoadGame(string fileName, List<string> playerNames)
    {
        foreach (var levels in dictionaryOfDictionaries.Values) levels.Clear();
        foreach (var line in File.ReadAllLines(Path.Combine(GameDirector.SaveFolder, fileName)))
            if (line.Split('\t') is [var key, var steamId, var level])
            {
                if (!dictionaryOfDictionaries.TryGetValue(key, out var levels)) dictionaryOfDictionaries[key] = levels = new Dictionary<string, int>();
                levels[steamId] = int.Parse(level);
            }
    }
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
    public bool deadSet;
    public PlayerHealth playerHealth;

    /// <summary>
    /// This stub's death only sets deadSet and changes nothing else about the avatar, while the
    /// game's PlayerDeath carries out the death itself and turns the player into a death head.
    /// </summary>
    public void PlayerDeath() => deadSet = true;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    /// <summary>
    /// This stub only subtracts, so health can fall below zero and no death follows, while the
    /// game's Hurt takes further arguments and kills the player once health runs out.
    /// </summary>
    public void Hurt(int damage) => health -= damage;
}

/// <summary>An item in the world: who holds it now, and who grabbed it last.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public PlayerAvatar[] playerGrabbing = new PlayerAvatar[0];
    public PlayerAvatar lastPlayerGrabbing;

    public static PhysGrabObject HeldBy(PlayerAvatar avatar)
    {
        var grabbed = new GameObject("Grabbed item").AddComponent<PhysGrabObject>();
        grabbed.playerGrabbing = new[] { avatar };
        grabbed.lastPlayerGrabbing = avatar;
        return grabbed;
    }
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

/// <summary>Starts the game's managers, keeps one avatar per player in the room and runs purchases.</summary>
public class GameDirector : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> Avatars = new();
    internal static string SaveFolder;
    /// <summary>Per upgrade id: adds the upgrade's callback to an item and returns what the item runs.</summary>
    public static readonly Dictionary<string, Func<GameObject, Action>> Callbacks = new();

    internal static string Spaced(string id) =>
        string.Concat(id.Select((c, i) => i > 0 && char.IsUpper(c) && char.IsLower(id[i - 1]) ? " " + c : c.ToString()));

    /// <summary>The buyer's upgrade item is switched on and used; every game runs this for the same item. False: no such upgrade here.</summary>
    public static bool Buy(string steamId, string upgrade, int viewId)
    {
        Sync();
        if (!Callbacks.TryGetValue(upgrade, out var callback)) return false;
        var item = new GameObject("Item Upgrade " + Spaced(upgrade));
        item.AddComponent<PhotonView>().ViewID = viewId;
        var toggle = item.AddComponent<ItemToggle>();
        toggle.toggleState = true;
        toggle.playerTogglePhotonID = SemiFunc.PlayerAvatarGetFromSteamID(steamId).photonView.ViewID;
        var use = item.AddComponent<ItemUpgrade>();
        use.upgradeEvent = callback(item);
        var bought = StatsManager.instance.itemsPurchased;
        bought[item.name] = SemiFunc.StatGetItemsPurchased(item.name) + 1;
        use.PlayerUpgrade();
        Destroy(item);
        return true;
    }

    /// <summary>Opens the upgrade panel (a fetch) unless it is open already; returns its text, a column at a time, and its layout.</summary>
    public static string Panel()
    {
        if (StatsUI.instance == null) new GameObject("StatsUI").AddComponent<StatsUI>().Fetch();
        var text = StatsUI.instance.upgradesText;
        var columns = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
            .Where(c => c.transform.parent == text.transform.parent && (c == text || c.text != "")).ToArray();
        var positions = columns.Select(c => FormattableString.Invariant($"{c.rectTransform.anchoredPosition.x},{c.rectTransform.anchoredPosition.y}"));
        return string.Join("\n", columns.Select(c => c.text)) + FormattableString.Invariant(
            $"\nlayout: position {string.Join(" and ", positions)}, columns {columns.Length}, font size {text.fontSize}");
    }

    public static void Save() => StatsManager.instance.SaveGame("run.txt");

    public static void Load() => StatsManager.instance.LoadGame("run.txt", new List<string>());

    public static void Reset() => StatsManager.instance.ResetAllStats();

    public static readonly Dictionary<string, Func<PlayerAvatar, float>> Effects = new();

    /// <summary>Joins the room; the player's steam id goes with the player's properties.</summary>
    public static void Join(PhotonServer.RoomServer server, string name, string steamId)
    {
        PhotonNetwork.JoinRoom(server, name, steamId);
        PhotonNetwork.LocalPlayer.CustomProperties["steamID"] = steamId;
    }

    /// <summary>What the content mod's effect of the upgrade computes for this player on this game.</summary>
    public static float Effect(string steamId, string upgrade) => Effects[upgrade](SemiFunc.PlayerAvatarGetFromSteamID(steamId));

    public static void Die(string steamId)
    {
        Sync();
        SemiFunc.PlayerAvatarGetFromSteamID(steamId).PlayerDeath();
    }

    public static void Boot(string saveFolder)
    {
        SaveFolder = saveFolder;
        var managers = new GameObject("Managers");
        managers.AddComponent<StatsManager>();
        managers.AddComponent<PunManager>();
        managers.AddComponent<GameDirector>();
        foreach (var upgrade in PunManager.Upgrades)
        {
            var type = typeof(GameDirector).Assembly.GetType(upgrade.Value);
            Callbacks[upgrade.Key] = item => (Action)Delegate.CreateDelegate(typeof(Action), item.AddComponent(type), "Upgrade");
        }
    }

    private void Update() => Sync();

    private static void Sync()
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
            avatar.playerHealth = body.AddComponent<PlayerHealth>();
            avatar.steamID = (string)player.CustomProperties["steamID"];
            avatar.playerName = player.NickName;
            Avatars.Add(avatar);
        }
    }
}

public class Item : UnityEngine.Object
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
    public Action upgradeEvent;

    public void PlayerUpgrade() => upgradeEvent();
}

// The item callbacks: each raises the level of the player who switched the item on.
public class UpgradeCallback : MonoBehaviour
{
    protected ItemToggle toggle;
    protected void Awake() => toggle = GetComponent<ItemToggle>();
}
public class ItemUpgradeDeathHeadBattery : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradeDeathHeadBattery(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradeMapPlayerCount : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradeMapPlayerCount(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerCrouchRest : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerCrouchRest(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerEnergy : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerEnergy(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerExtraJump : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerExtraJump(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerGrabRange : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerGrabRange(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerGrabStrength : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerGrabStrength(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerGrabThrow : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerThrowStrength(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerHealth : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerHealth(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerSprintSpeed : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerSprintSpeed(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerTumbleClimb : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerTumbleClimb(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerTumbleLaunch : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerTumbleLaunch(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }
public class ItemUpgradePlayerTumbleWings : UpgradeCallback { public void Upgrade() => PunManager.instance.UpgradePlayerTumbleWings(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)), 1); }

/// <summary>Stocks the shop: each upgrade item with purchases left, up to its shop amount less those bought.</summary>
public class ShopManager : MonoBehaviour
{
    public static List<string> Stock() => new GameObject("Shop").AddComponent<ShopManager>().GetAllItemsFromStatsManager();

    public List<string> GetAllItemsFromStatsManager()
    {
        var stocked = new List<string>();
        foreach (var item in StatsManager.instance.Items())
            if (UpgradeStand.Allowed(item)) stocked.Add(item.name + " x" + (item.maxAmountInShop - SemiFunc.StatGetItemsPurchased(item.name)));
        return stocked;
    }
}

/// <summary>Rerolls one upgrade that the shop's rule allows, weighted by the copies left.</summary>
public class UpgradeStand : MonoBehaviour
{
    private static readonly Random Roll = new();

    internal static bool Allowed(Item item) =>
        item.itemType == SemiFunc.itemType.item_upgrade && item.maxAmountInShop > SemiFunc.StatGetItemsPurchased(item.name) &&
        !(item.maxPurchase && SemiFunc.StatGetItemsPurchased(item.name) >= item.maxPurchaseAmount);

    public static string Reroll() => new GameObject("Upgrade stand").AddComponent<UpgradeStand>().GetWeightedUpgradeExcluding(new List<Item>())?.name ?? "nothing";

    public Item GetWeightedUpgradeExcluding(List<Item> excluded) => Pick(excluded);

    private static Item Pick(List<Item> excluded)
    {
        var allowed = StatsManager.instance.Items().Where(i => Allowed(i) && !excluded.Contains(i)).ToArray();
        int ticket = Roll.Next(allowed.Sum(i => i.maxAmountInShop - SemiFunc.StatGetItemsPurchased(i.name)) + 1);
        return allowed.FirstOrDefault(i => (ticket -= i.maxAmountInShop - SemiFunc.StatGetItemsPurchased(i.name)) <= 0);
    }
}

/// <summary>The upgrade panel: one line per upgrade the local player holds, where the game lands it.</summary>
public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public TextMeshProUGUI upgradesText;
    /// <summary>The HUD's stamina display ends this far below the top; below it this much height is free.</summary>
    public float staminaBottom = 150f, freeHeight = 200f;

    private void Awake()
    {
        instance = this;
        upgradesText = new GameObject("Upgrades").AddComponent<TextMeshProUGUI>();
        upgradesText.transform.parent = transform;
        upgradesText.rectTransform.anchoredPosition = new Vector2(20f, -400f);
    }

    public void Fetch()
    {
        var levels = StatsManager.instance.FetchPlayerUpgrades(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal()));
        upgradesText.text = string.Join("\n", levels.Select(l => GetUpgradeDisplayName(l.Key) + ": " + l.Value));
    }

    public string GetUpgradeDisplayName(string key) => GameDirector.Spaced(key.Substring("playerUpgrade".Length));
}
