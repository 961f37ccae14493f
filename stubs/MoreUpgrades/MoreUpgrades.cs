// Stand-in of the MoreUpgrades mod (GUID "bulletbot.moreupgrades"): its upgrades registered through
// REPOLib, their effects, its config file, and its own sharing (host sync and team upgrades).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MoreUpgrades.Classes;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace MoreUpgrades
{
    [BepInPlugin("bulletbot.moreupgrades", "MoreUpgrades", "1.0.0")]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin instance;
        private List<UpgradeItem> upgradeItems = new();

        private void Awake()
        {
            instance = this;
            // Each upgrade's maximum level.
            foreach (var (name, max) in new[] { ("Map Zoom", 3), ("Item Value", 10), ("Item Resist", 10), ("Extra Life", 5) })
            {
                var item = new UpgradeItem { upgradeBase = new UpgradeBase { name = name }, playerUpgrade = Upgrades.RegisterUpgrade(name, 3) };
                item.configEntries["Sync Host Upgrades"] = Config.Bind(name, "Sync Host Upgrades", false, "Every player gets the host's level.");
                item.configEntries["Allow Team Upgrades"] = Config.Bind(name, "Allow Team Upgrades", false, "A purchase upgrades every player.");
                item.configEntries["Max Level"] = Config.Bind(name, "Max Level", max, "The highest level of this upgrade.");
                upgradeItems.Add(item);
            }
            gameObject.AddComponent<MoreUpgradesManager>();
            GameDirector.Effects["Item Value"] = _ => 1f + 0.05f * MoreUpgradesManager.ItemValueLevel();
            GameDirector.Effects["Item Resist"] = avatar => 0.1f * MoreUpgradesManager.ItemResistLevel(PhysGrabObject.HeldBy(avatar));
            var harmony = new Harmony("bulletbot.moreupgrades");
            harmony.Patch(AccessTools.Method(typeof(REPOLibItemUpgrade), "Upgrade"),
                prefix: new HarmonyMethod(typeof(REPOLibPatches.REPOLibItemUpgradePatch), "Upgrade"));
            harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath"), prefix: new HarmonyMethod(typeof(MoreUpgradesManager), "ExtraLife"));
        }

        internal static UpgradeItem Find(string upgradeId) => instance.upgradeItems.FirstOrDefault(i => i.upgradeBase.name == upgradeId);
        internal static UpgradeItem[] Items => instance.upgradeItems.ToArray();
        // Arrays, for the methods other plugins patch (see the note atop the game stand-in).
        internal static PlayerAvatar[] Players() => SemiFunc.PlayerGetAll().ToArray();
    }
}

namespace MoreUpgrades.Classes
{
    public class UpgradeBase
    {
        public string name;
    }

    public class UpgradeItem
    {
        public UpgradeBase upgradeBase;
        public PlayerUpgrade playerUpgrade;
        public Dictionary<string, ConfigEntryBase> configEntries = new();

        public T GetConfig<T>(string key) => ((ConfigEntry<T>)configEntries[key]).Value;
    }

    /// <summary>Host sync: for an item with "Sync Host Upgrades" on, every player gets the host's level.</summary>
    public class MoreUpgradesManager : MonoBehaviour
    {
        /// <summary>Extra Life: a charge revives the dying player; their own game spends it through REPOLib.</summary>
        public static bool ExtraLife(PlayerAvatar __instance)
        {
            var item = MoreUpgrades.Plugin.Find("Extra Life");
            if (item.playerUpgrade.GetLevel(__instance.steamID) <= 0) return true;
            if (__instance.photonView.IsMine) item.playerUpgrade.AddLevel(__instance, -1);
            return false;
        }

        /// <summary>Item Value: valuables are worth 5% more per level of the last player iterated.</summary>
        public static int ItemValueLevel()
        {
            var item = MoreUpgrades.Plugin.Find("Item Value");
            int level = 0;
            foreach (var avatar in MoreUpgrades.Plugin.Players()) level = item.playerUpgrade.GetLevel(SemiFunc.PlayerGetSteamID(avatar));
            return level;
        }

        /// <summary>Item Resist: 10% less damage per level of the players holding the item, or of the last grabber.</summary>
        public static int ItemResistLevel(PhysGrabObject grabbed)
        {
            var item = MoreUpgrades.Plugin.Find("Item Resist");
            if (grabbed.playerGrabbing.Length == 0) return item.playerUpgrade.GetLevel(SemiFunc.PlayerGetSteamID(grabbed.lastPlayerGrabbing));
            int level = 0;
            foreach (var holder in grabbed.playerGrabbing) level += item.playerUpgrade.GetLevel(SemiFunc.PlayerGetSteamID(holder));
            return level;
        }

        private void FixedUpdate()
        {
            if (!PhotonNetwork.IsMasterClient || SemiFunc.PlayerAvatarLocal() == null) return;
            var host = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
            foreach (var item in MoreUpgrades.Plugin.Items)
            {
                if (!item.GetConfig<bool>("Sync Host Upgrades")) continue;
                foreach (var avatar in MoreUpgrades.Plugin.Players())
                {
                    int missing = item.playerUpgrade.GetLevel(host) - item.playerUpgrade.GetLevel(SemiFunc.PlayerGetSteamID(avatar));
                    if (missing > 0) item.playerUpgrade.AddLevel(avatar, missing);
                }
            }
        }
    }
}

namespace MoreUpgrades.REPOLibPatches
{
    public static class REPOLibItemUpgradePatch
    {
        /// <summary>Team upgrades: for an item with "Allow Team Upgrades" on, the buyer's game upgrades every player.</summary>
        public static bool Upgrade(REPOLibItemUpgrade __instance)
        {
            var item = MoreUpgrades.Plugin.Find(__instance.UpgradeId);
            if (item == null || !item.GetConfig<bool>("Allow Team Upgrades")) return true;
            if (SemiFunc.PlayerAvatarGetFromPhotonID(__instance.GetComponent<ItemToggle>().playerTogglePhotonID).photonView.IsMine)
                foreach (var avatar in MoreUpgrades.Plugin.Players()) item.playerUpgrade.AddLevel(avatar, 1);
            return false;
        }
    }
}
