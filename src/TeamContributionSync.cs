using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix;

/// <summary>
/// Keeps each connected player's own team-pooled contribution the same on every machine. Clients
/// report their own levels to the host, the host sends every connected contributor's levels, and
/// each machine raises a contributor it holds lower. A team total is never written into a count.
/// </summary>
internal sealed class TeamContributionSync : MonoBehaviour
{
    private const int MaxRows = 32;
    private static float _nextCheck;
    private static bool _warned;

    internal static bool Applying { get; private set; }

    internal static void Initialize(Assembly repoLib) => _nextCheck = 0f;

    /// <summary>
    /// Zero makes the next LateUpdate report or broadcast at once.
    /// </summary>
    internal static void Request() => _nextCheck = 0f;

    private static bool Active => HostRules.Ready && HostRules.Bool("SyncTeamContributions", Plugin.SyncTeamContributions.Value);

    private static bool Eligible(UpgradeInfo info) => info.Pooled && UpgradeOptions.Enabled(info) && UpgradeAuthority.CanApply(info);

    /// <summary>
    /// The owner's positive pooled levels on this machine.
    /// </summary>
    private static Dictionary<string, int> Contribution(SortedDictionary<string, Dictionary<string, int>> stats, string owner)
    {
        var levels = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var info in Catalog.All)
            if (Eligible(info) && stats.TryGetValue(info.Key, out var values) && values.TryGetValue(owner, out var level) && level > 0)
                levels[info.Key] = level;
        return levels;
    }

    private void LateUpdate()
    {
        if (!PhotonNetwork.InRoom || Time.unscaledTime < _nextCheck || !Active || HighestSync.Stats is not { } stats ||
            SemiFunc.PlayerAvatarLocal() == null || PhotonNetwork.MasterClient == null) return;
        _nextCheck = Time.unscaledTime + HostRules.Interval(Plugin.ReconcileSeconds.Value);
        Catalog.RefreshForDisplay();
        if (PhotonNetwork.IsMasterClient)
        {
            var rows = HighestSync.Players().Keys.Select(owner => (owner, levels: Contribution(stats, owner)))
                .Where(row => row.levels.Count > 0).Take(MaxRows)
                .Select(row => (object)new object[] { row.owner, row.levels.Keys.ToArray(), row.levels.Values.ToArray() }).ToArray();
            if (rows.Length > 0) Net.SendPooledStates(rows);
            return;
        }
        var local = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
        if (ChargeLedgerModel.ValidOwner(local))
            Net.SendLevels("poolreport", local, Contribution(stats, local), new[] { PhotonNetwork.MasterClient.ActorNumber });
    }

    /// <summary>
    /// Checked as HighestSync.ReceiveReport checks its reports: only a connected sender's own levels.
    /// </summary>
    internal static void ReceiveReport(int actor, string owner, Dictionary<string, int> levels)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !Active || levels.Count == 0 ||
            !ChargeLedgerModel.ValidOwner(owner) || !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor)) return;
        var avatar = SemiFunc.PlayerAvatarGetFromSteamID(owner);
        if (avatar == null || avatar.photonView == null || avatar.photonView.OwnerActorNr != actor) return;
        // A raised contribution goes out to the other machines at once.
        if (Raise(owner, levels)) Request();
    }

    /// <summary>
    /// Net accepts these rows only from the master client.
    /// </summary>
    internal static void ReceiveState(int sender, string owner, Dictionary<string, int> levels)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !Active || !ChargeLedgerModel.ValidOwner(owner) ||
            SemiFunc.PlayerAvatarGetFromSteamID(owner) == null) return;
        Raise(owner, levels);
    }

    /// <summary>
    /// Levels are only raised, never lowered, and never above MaxLevel when it is positive.
    /// </summary>
    private static bool Raise(string owner, Dictionary<string, int> levels)
    {
        if (HighestSync.Stats is not { } stats || PunManager.instance == null) return false;
        var raised = false;
        foreach (var pair in levels)
        {
            if (!Catalog.TryGet(pair.Key, out var info) || !Eligible(info) || !stats.TryGetValue(pair.Key, out var values)) continue;
            int maximum = info.MaxLevel(), target = maximum > 0 ? Math.Min(maximum, pair.Value) : pair.Value;
            int current = values.TryGetValue(owner, out var level) ? Math.Max(0, level) : 0;
            if (target <= current) continue;
            try { Applying = true; UpgradeAuthority.Apply(info, owner, current, target); UpgradePanelRefresh.Request(); raised = true; }
            catch (Exception error)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning($"Team contribution sync could not apply {info.Key}: {error.GetBaseException().Message}"); }
            }
            finally { Applying = false; }
        }
        return raised;
    }
}
