// Stand-in of the REPOLib mod (GUID "REPOLib"): registered player upgrades, their levels on this
// game, and the network message that carries a level to the other games.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const byte LevelEvent = 201;

        private void Awake() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

        private static void OnEvent(EventData e)
        {
            if (e.Code == LevelEvent && e.CustomData is object[] { Length: 3 } data && data[0] is string id && data[1] is string steamId && data[2] is int level)
                Upgrades.Get(id)?.ApplyUpgrade(steamId, level);
        }
    }
}

namespace REPOLib.Modules
{
    public static class Upgrades
    {
        private static readonly List<PlayerUpgrade> Registered = new();
        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades => Registered;

        internal static PlayerUpgrade Get(string upgradeId) => Registered.FirstOrDefault(u => u.UpgradeId == upgradeId);

        /// <summary>Adds the upgrade's stats key and shop item, and the item's callback.</summary>
        public static PlayerUpgrade RegisterUpgrade(string upgradeId, int inShop)
        {
            var upgrade = new PlayerUpgrade(upgradeId);
            StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + upgradeId] = new Dictionary<string, int>();
            StatsManager.instance.AddItem(upgradeId, inShop);
            upgrade.Item = StatsManager.instance.itemDictionary["Item Upgrade " + upgradeId];
            GameDirector.Callbacks[upgradeId] = item =>
            {
                var callback = item.AddComponent<REPOLibItemUpgrade>();
                callback.UpgradeId = upgradeId;
                return callback.Upgrade;
            };
            Registered.Add(upgrade);
            return upgrade;
        }
    }

    public class PlayerUpgrade
    {
        public readonly string UpgradeId;
        public Item Item;

        public PlayerUpgrade(string upgradeId) { UpgradeId = upgradeId; }

        private Dictionary<string, int> Levels => StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + UpgradeId];

        public int GetLevel(string steamId) => Levels.TryGetValue(steamId, out var level) ? level : 0;

        public void ApplyUpgrade(string steamId, int level) => Levels[steamId] = level;

        /// <summary>Adds on this game and tells the other games the new level.</summary>
        public void AddLevel(PlayerAvatar avatar, int amount)
        {
            var steamId = SemiFunc.PlayerGetSteamID(avatar);
            int level = GetLevel(steamId) + amount;
            ApplyUpgrade(steamId, level);
            PhotonNetwork.RaiseEvent(REPOLib.Plugin.LevelEvent, new object[] { UpgradeId, steamId, level },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
    }

    public class REPOLibItemUpgrade : MonoBehaviour
    {
        public string UpgradeId { get; set; }

        /// <summary>On the toggling player's own game, one level more.</summary>
        public void Upgrade()
        {
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(GetComponent<ItemToggle>().playerTogglePhotonID);
            if (avatar.photonView.IsMine) Upgrades.Get(UpgradeId).AddLevel(avatar, 1);
        }
    }
}
