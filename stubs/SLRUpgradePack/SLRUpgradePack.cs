// Stand-in of the SLRUpgradePack mod (GUID "SolarAaron.SLRUpgradePack"): Valuable Density, pooled
// over connected players found by their Photon user id, and Safe Trigger, whose chance per level is
// a setting in its config file.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using REPOLib.Modules;

namespace SLRUpgradePack
{
    [BepInPlugin("SolarAaron.SLRUpgradePack", "SLRUpgradePack", "1.0.0")]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        public static readonly List<UpgradeBase> Upgrades = new();

        private void Awake()
        {
            var density = new ValuableDensityUpgrade { UpgradeRegister = REPOLib.Modules.Upgrades.RegisterUpgrade("Valuable Density", 3) };
            var trigger = new SafeTriggerUpgrade
            {
                UpgradeRegister = REPOLib.Modules.Upgrades.RegisterUpgrade("Safe Trigger", 3),
                ChancePerLevel = Config.Bind("Safe Trigger", "Chance Per Level", 0.25f, "Added chance per level that a trap does not go off.")
            };
            Upgrades.Add(density);
            Upgrades.Add(trigger);
            GameDirector.Effects["Valuable Density"] = _ => density.Density();
            GameDirector.Effects["Safe Trigger"] = avatar => trigger.Chance(SemiFunc.PlayerGetSteamID(avatar));
        }
    }

    public class UpgradeBase
    {
        public PlayerUpgrade UpgradeRegister;
    }

    public class ValuableDensityUpgrade : UpgradeBase
    {
        /// <summary>The levels of the living connected players, each found by their Photon user id.</summary>
        public int GetTotalConnectedPlayerLevels()
        {
            int total = 0;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                var avatar = player.UserId == null ? null : SemiFunc.PlayerAvatarGetFromSteamID(player.UserId);
                if (avatar != null && !avatar.deadSet) total += UpgradeRegister.GetLevel(player.UserId);
            }
            return total;
        }

        /// <summary>Valuables spawned per unit of level space: 10% more per pooled level.</summary>
        public float Density() => 1f + 0.1f * GetTotalConnectedPlayerLevels();
    }

    public class SafeTriggerUpgrade : UpgradeBase
    {
        public ConfigEntry<float> ChancePerLevel;

        public float Chance(string steamId) => Math.Min(1f, ChancePerLevel.Value * UpgradeRegister.GetLevel(steamId));
    }
}
