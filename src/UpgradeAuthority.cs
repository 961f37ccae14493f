/*
 * Turns upgrade level changes into sharing work and applies levels for the sync code. Install
 * gives each listed PunManager method a delegate and a shared postfix, and registers its
 * "playerUpgrade" key with Catalog. REPOLib's ApplyUpgrade is hooked by reflection when it is
 * present. Both postfixes end in Signal, which requests pooled team and display updates or passes
 * other upgrades to HighestSync.Observe. Stats resets and save loads also reset HighestSync's host
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix;

internal static class UpgradeAuthority
{
    /// <summary>
    /// Lets the one shared postfix tell which native upgrade fired.
    /// </summary>
    private static readonly Dictionary<MethodBase, string> NativeKeys = new();
    /// <summary>
    /// Open-instance delegates: the first argument is the PunManager the call runs on.
    /// </summary>
    private static readonly Dictionary<string, Func<PunManager, string, int, int>> NativeApply =
        new(StringComparer.Ordinal);
    private static MethodInfo? _repoApply;
    private static bool _warned;

    internal static void Install(Harmony harmony, Assembly? repo)
    {
        foreach (var item in new[]
        {
            ("CrouchRest", "UpgradePlayerCrouchRest"),
            ("DeathHeadBattery", "UpgradeDeathHeadBattery"),
            ("ExtraJump", "UpgradePlayerExtraJump"),
            ("Health", "UpgradePlayerHealth"),
            ("Launch", "UpgradePlayerTumbleLaunch"),
            ("MapPlayerCount", "UpgradeMapPlayerCount"),
            ("Range", "UpgradePlayerGrabRange"),
            ("Speed", "UpgradePlayerSprintSpeed"),
            ("Stamina", "UpgradePlayerEnergy"),
            ("Strength", "UpgradePlayerGrabStrength"),
            ("Throw", "UpgradePlayerThrowStrength"),
            ("TumbleClimb", "UpgradePlayerTumbleClimb"),
            ("TumbleWings", "UpgradePlayerTumbleWings")
        })
        {
            var method = AccessTools.DeclaredMethod(
                typeof(PunManager), item.Item2, new[] { typeof(string), typeof(int) });
            // Only instance methods that take (string, int) and return int are used. Others are
            // skipped, and the game's own purchase still runs.
            if (method is null || method.IsStatic || method.ReturnType != typeof(int))
            {
                Plugin.Log.LogWarning($"Native effect unavailable for {item.Item1}. Its normal purchase remains active.");
                continue;
            }
            var key = "playerUpgrade" + item.Item1;
            try
            {
                // A failure while binding or patching skips only this upgrade.
                var apply = (Func<PunManager, string, int, int>)
                    Delegate.CreateDelegate(typeof(Func<PunManager, string, int, int>), method);
                harmony.Patch(method, postfix: new HarmonyMethod(
                    typeof(UpgradeAuthority), nameof(NativeChanged)));
                NativeKeys.Add(method, key);
                NativeApply.Add(key, apply);
                Catalog.RegisterNative(key);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Native sharing unavailable for {item.Item1}: {exception.GetBaseException().Message}");
            }
        }
        var type = repo?.GetType("REPOLib.Modules.PlayerUpgrade");
        var applyUpgrade = type is null ? null : AccessTools.DeclaredMethod(
            type, "ApplyUpgrade", new[] { typeof(string), typeof(int) });
        // Hooked only when it is an instance void method taking (string, int).
        if (applyUpgrade is not null && !applyUpgrade.IsStatic && applyUpgrade.ReturnType == typeof(void))
        {
            harmony.Patch(applyUpgrade, postfix: new HarmonyMethod(typeof(UpgradeAuthority), nameof(RepoChanged)));
            _repoApply = applyUpgrade;
        }
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), nameof(StatsManager.ResetAllStats)),
            postfix: new HarmonyMethod(typeof(HighestSync), nameof(HighestSync.ResetHostState)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(StatsManager), nameof(StatsManager.LoadGame),
                new[] { typeof(string), typeof(List<string>) }),
            postfix: new HarmonyMethod(typeof(HighestSync), nameof(HighestSync.ResetHostState)));
    }

    /// <summary>
    /// REPOLib upgrades need both the reflected method and a registered instance; native upgrades
    /// need a delegate for their key.
    /// </summary>
    internal static bool CanApply(UpgradeInfo info) =>
        info.Kind == UpgradeKind.RepoLib ? _repoApply is not null && info.Registered is not null
            : NativeApply.ContainsKey(info.Key);

    internal static bool TryNativeKey(MethodBase method, out string key) =>
        NativeKeys.TryGetValue(method, out key!);

    /// <summary>
    /// REPOLib receives the absolute target level, while native methods receive
    /// SyncPolicy.Delta(current, target) on PunManager.instance. Check CanApply first, because a
    /// missing entry throws here.
    /// </summary>
    internal static void Apply(UpgradeInfo info, string owner, int current, int target)
    {
        if (info.Kind == UpgradeKind.RepoLib)
            _repoApply!.Invoke(info.Registered, new object[] { owner, target });
        else NativeApply[info.Key](PunManager.instance, owner, SyncPolicy.Delta(current, target));
    }

    /// <summary>
    /// Harmony passes arguments by position: __0 is the player id and __1 the amount. Non-positive
    /// amounts and changes that HighestSync is making itself are ignored, so sync does not echo.
    /// </summary>
    private static void NativeChanged(MethodBase __originalMethod, string __0, int __1)
    {
        if (__1 <= 0 || HighestSync.Applying || !NativeKeys.TryGetValue(__originalMethod, out var key)) return;
        Signal(key, __0);
    }

    /// <summary>
    /// Changes made by any of the three sync paths are skipped to avoid feedback loops.
    /// </summary>
    private static void RepoChanged(object __instance, string __0)
    {
        if (HighestSync.Applying || TeamContributionSync.Applying || ChargeLedger.Applying) return;
        Signal(MoreInterop.UpgradeKey(__instance), __0);
    }

    /// <summary>
    /// Changes outside a room and keys unknown to Catalog are dropped. Non-pooled changes are
    /// observed only by the host or by the client who owns the player. Only the first failure is
    /// logged.
    /// </summary>
    private static void Signal(string key, string owner)
    {
        if (!PhotonNetwork.InRoom) return;
        try
        {
            if (!Catalog.TryGet(key, out var info)) return;
            if (info.Pooled) { TeamContributionSync.Request(); TeamUpgradeDisplay.Request(); }
            else if (PhotonNetwork.IsMasterClient || SameOwner(owner))
                HighestSync.Observe(key);
        }
        catch (Exception exception)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Immediate upgrade observation failed. Periodic reconciliation will retry: " +
                                 exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returns false while there is no local avatar.
    /// </summary>
    private static bool SameOwner(string owner)
    {
        var local = SemiFunc.PlayerAvatarLocal();
        return local != null && SemiFunc.PlayerGetSteamID(local) == owner;
    }
}
