using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace SharedUpgradesFix;

/// <summary>
/// Repairs content-mod effects that count the team wrongly: SLR's connected-player pools and
/// MoreUpgrades' Item Value and Item Resist. Each counts the connected team's contributions by
/// avatar upgrade id, as the rest of the plugin does.
/// </summary>
internal static class TeamEffectCompat
{
    /// <summary>
    /// SLR effect objects with a connected-player pool, keyed by their REPOLib upgrade.
    /// </summary>
    private static readonly Dictionary<object, object> SlrPools = new();
    private static FieldInfo _register;
    private static bool _moreUpgrades;
    internal static ConfigEntry<float> SafeTriggerChance;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("SolarAaron.SLRUpgradePack", out var slr) && slr.Instance != null)
            {
                var assembly = slr.Instance.GetType().Assembly;
                _register = AccessTools.Field(assembly.GetType("SLRUpgradePack.UpgradeBase"), "UpgradeRegister");
                var patched = new HashSet<MethodInfo>();
                foreach (var upgrade in AccessTools.Field(slr.Instance.GetType(), "Upgrades")?.GetValue(null) as IEnumerable ?? Array.Empty<object>())
                {
                    var total = AccessTools.DeclaredMethod(upgrade.GetType(), "GetTotalConnectedPlayerLevels", Type.EmptyTypes);
                    if (total == null || _register?.GetValue(upgrade) is not { } registered) continue;
                    SlrPools[registered] = upgrade;
                    if (patched.Add(total)) harmony.Patch(total, prefix: new HarmonyMethod(typeof(TeamEffectCompat), nameof(SlrTotal)));
                }
                slr.Instance.Config.TryGetEntry("Safe Trigger", "Chance Per Level", out SafeTriggerChance);
            }
            if (Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var more) && more.Instance != null)
            {
                var manager = more.Instance.GetType().Assembly.GetType("MoreUpgrades.Classes.MoreUpgradesManager");
                harmony.Patch(AccessTools.Method(manager, "ItemValueLevel"), prefix: new HarmonyMethod(typeof(TeamEffectCompat), nameof(ItemValueLevel)));
                harmony.Patch(AccessTools.Method(manager, "ItemResistLevel"), prefix: new HarmonyMethod(typeof(TeamEffectCompat), nameof(ItemResistLevel)));
                _moreUpgrades = true;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Team effect repairs unavailable: " + e.GetBaseException().Message); }
    }

    /// <summary>
    /// Called by the catalog for each REPOLib upgrade it adds.
    /// </summary>
    internal static void Describe(UpgradeInfo info)
    {
        if (info.Registered != null && SlrPools.TryGetValue(info.Registered, out var pool))
        {
            info.Target = pool;
            info.TeamEffect = $"SLR {info.DisplayName} pools the levels of connected players.";
        }
        else if (_moreUpgrades && info.Owner != null && info.Id == "Item Value" && Plugin.RepairMoreItemValue.Value)
            info.TeamEffect = "MoreUpgrades Item Value raises every valuable for the whole team.";
    }

    /// <summary>
    /// The connected team's summed contributions when the upgrade is pooled.
    /// </summary>
    private static bool TryTotal(string key, out int total)
    {
        total = 0;
        if (!Catalog.TryGet(key, out var info) || !info.Pooled || HighestSync.Stats is not { } stats ||
            !stats.TryGetValue(key, out var levels)) return false;
        total = PooledDisplayPolicy.Total(levels, ConnectedTeam.UpgradeIds(levels));
        return true;
    }

    // Dead connected contributors count: the lookup is by avatar upgrade id, not Photon user id.
    private static bool SlrTotal(object __instance, ref int __result) =>
        !(HostRules.Bool("RepairSlrTeamIdentity", Plugin.RepairSlrTeamIdentity.Value) &&
          TryTotal(MoreInterop.UpgradeKey(_register.GetValue(__instance)), out __result));

    private static bool ItemValueLevel(ref int __result) =>
        !(HostRules.Bool("RepairMoreItemValue", Plugin.RepairMoreItemValue.Value) && TryTotal("playerUpgradeItem Value", out __result));

    // Applies the contributions once, whoever holds the item.
    private static bool ItemResistLevel(ref int __result) =>
        !(HostRules.Bool("RepairMoreItemResist", Plugin.RepairMoreItemResist.Value) && TryTotal("playerUpgradeItem Resist", out __result));
}

/// <summary>
/// The level at which an upgrade's effect is already full. 0 means none is known.
/// </summary>
internal static class EffectCeiling
{
    internal static int For(UpgradeInfo info) =>
        TeamEffectCompat.SafeTriggerChance != null && info.Kind == UpgradeKind.RepoLib && SyncPolicy.Normalize(info.Id) == "safetrigger"
            ? ShopUpgradePolicy.FullChanceAt(TeamEffectCompat.SafeTriggerChance.Value) : 0;
}
