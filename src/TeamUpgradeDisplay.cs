/*
 * Substitutes team totals for pooled upgrades on the stats screen without changing anyone's saved
 * levels. A transpiler redirects the single FetchPlayerUpgrades call in StatsUI.Fetch to
 * FetchForDisplay, which combines the player's levels with cached totals. Update runs once per
 * second: on the host or offline it rebuilds the totals and broadcasts them when they change or
 * every five seconds. Clients instead show host totals from ReceiveHostTotals while those are
 * under twelve seconds old. All state is static and is cleared when the room or master client
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix;

internal sealed class TeamUpgradeDisplay : MonoBehaviour
{
    /// <summary>
    /// StatsManager's nested levels dictionary, keyed by upgrade key and then player id. When it
    /// cannot be read, FetchForDisplay uses _fetch and BuildLocalTotals returns an empty map.
    /// </summary>
    private static readonly FieldInfo? StatsDictionaries = AccessTools.Field(
        typeof(StatsManager), "dictionaryOfDictionaries");
    private static Func<StatsManager, string, Dictionary<string, int>>? _fetch;
    /// <summary>
    /// For each key, holds the bound total method of the upgrade's target, or null. Null is cached
    /// too, so reflection runs only once per key.
    /// </summary>
    private static readonly Dictionary<string, Func<int>?> TotalReaders = new();
    /// <summary>
    /// _display holds what is shown, _remote the last accepted host totals, and _lastSent the last
    /// broadcast, which is compared to decide whether to resend.
    /// </summary>
    private static Dictionary<string, int> _display = new();
    private static Dictionary<string, int> _remote = new();
    private static object? _session;
    private static int _host;
    private static bool _remoteValid, _sessionReady, _warned;
    private static float _nextCheck, _nextHeartbeat, _remoteAt;
    private static Dictionary<string, int> _lastSent = new();

    /// <summary>
    /// All three methods are checked before patching, so if one is missing the stats screen is left
    /// as it is.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        try
        {
            var target = AccessTools.DeclaredMethod(
                typeof(StatsManager), nameof(StatsManager.FetchPlayerUpgrades), new[] { typeof(string) });
            var stats = AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch", Type.EmptyTypes);
            var display = AccessTools.DeclaredMethod(
                typeof(StatsUI), "GetUpgradeDisplayName", new[] { typeof(string) });
            if (target is null || stats is null || display is null)
                throw new MissingMethodException("Upgrade stats display API");
            _fetch = AccessTools.MethodDelegate<Func<StatsManager, string, Dictionary<string, int>>>(target);
            harmony.Patch(stats, transpiler: new HarmonyMethod(
                typeof(TeamUpgradeDisplay), nameof(FetchTranspiler)));
            Plugin.Log.LogInfo("Team-pooled upgrade display ready: stats show one read-only team total, including Investor, without copying benefits.");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Team upgrade stats display unavailable; sharing unchanged: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Exactly one matching call is required; otherwise this throws, the patch fails and Apply logs
    /// it. Swapping the operand is enough, because the instance and string already on the stack
    /// become FetchForDisplay's two parameters. The opcode becomes call because the new target is
    /// static.
    /// </summary>
    private static IEnumerable<CodeInstruction> FetchTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var original = AccessTools.DeclaredMethod(
            typeof(StatsManager), nameof(StatsManager.FetchPlayerUpgrades), new[] { typeof(string) });
        var calls = list.Where(i => i.Calls(original)).ToList();
        if (calls.Count != 1) throw new InvalidOperationException("StatsUI.Fetch must have one isolated FetchPlayerUpgrades call");
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.DeclaredMethod(typeof(TeamUpgradeDisplay), nameof(FetchForDisplay));
        return list;
    }

    /// <summary>
    /// On the host or offline, totals are recomputed here so the screen is current; clients reuse
    /// _display. With team display on and totals present, the DisplayCopy of the player's own
    /// levels and the totals is used. ChargeLedger.Display adjusts the result for this player last.
    /// </summary>
    internal static Dictionary<string, int> FetchForDisplay(StatsManager stats, string steamId)
    {
        var dictionaries = StatsDictionaries?.GetValue(stats) as
            SortedDictionary<string, Dictionary<string, int>>;
        var levels = dictionaries is not null
            ? PooledDisplayPolicy.PlayerLevels(dictionaries, steamId)
            : _fetch!(stats, steamId);
        if (HostRules.Ready && SemiFunc.IsMasterClientOrSingleplayer() && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value))
            _display = BuildLocalTotals();
        var chosen = HostRules.Ready && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value) && _display.Count > 0
            ? PooledDisplayPolicy.DisplayCopy(levels, _display) : levels;
        return ChargeLedger.Display(steamId, chosen);
    }

    internal static void Request() => _nextCheck = 0f;

    /// <summary>
    /// Forces an immediate pass and resend, so totals built under old rules are neither shown nor
    /// counted as already sent.
    /// </summary>
    internal static void InvalidatePolicy()
    {
        _remoteValid = false;
        _display.Clear();
        _remote.Clear();
        _lastSent.Clear();
        _nextCheck = _nextHeartbeat = 0f;
    }

    /// <summary>
    /// A new room or a host migration clears the caches, so a client never shows a previous host's
    /// totals. Actor number 0 means there is no master client.
    /// </summary>
    private static void ResetSession()
    {
        var room = PhotonNetwork.CurrentRoom;
        var host = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        if (_sessionReady && _session == room && _host == host) return;
        _session = room;
        _host = host;
        _sessionReady = true;
        _remoteValid = false;
        _display.Clear();
        _remote.Clear();
        _lastSent.Clear();
        _nextHeartbeat = 0f;
    }

    /// <summary>
    /// Clients keep fresh host totals. Otherwise, including on the host and when host data is older
    /// than 12 seconds, totals are built locally. The 5-second heartbeat renews the clients'
    /// 12-second window before it runs out.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 1f;
        try
        {
            ResetSession();
            if (!HostRules.Ready) { _display.Clear(); _remote.Clear(); _remoteValid = false; return; }
            if (StatsManager.instance == null || SemiFunc.PlayerAvatarLocal() == null)
            {
                _display.Clear();
                return;
            }
            Catalog.RefreshForDisplay();
            if (!SemiFunc.IsMasterClientOrSingleplayer() && _remoteValid &&
                Time.unscaledTime - _remoteAt <= 12f)
            {
                // Copied because _display is cleared in place elsewhere, for example when the
                // local avatar is missing, and that must not wipe _remote.
                _display = new Dictionary<string, int>(_remote);
                return;
            }
            var next = BuildLocalTotals();
            if (!PooledDisplayPolicy.Equal(_display, next))
                UpgradePanelRefresh.Request();
            _display = next;
            if (SemiFunc.IsMasterClientOrSingleplayer() && PhotonNetwork.InRoom &&
                (!PooledDisplayPolicy.Equal(next, _lastSent) || Time.unscaledTime >= _nextHeartbeat))
            {
                Net.SendPooledTotals(next);
                _lastSent = new Dictionary<string, int>(next);
                _nextHeartbeat = Time.unscaledTime + 5f;
            }
        }
        catch (Exception exception)
        {
            // Only the first failure is logged, so a lasting error does not repeat every second.
            if (_warned)
                return;
            _warned = true;
            Plugin.Log.LogWarning($"Team level display update failed; sharing unchanged: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// For each pooled key with saved data, the total comes from the target's parameterless
    /// instance GetTotalConnectedPlayerLevels, or else GetTotalActivePlayerLevels, returning int,
    /// clamped at 0. Without either, PooledDisplayPolicy.Total receives the saved levels and
    /// ConnectedTeam.UpgradeIds.
    /// </summary>
    internal static Dictionary<string, int> BuildLocalTotals()
    {
        var values = new Dictionary<string, int>();
        var dictionaries = StatsManager.instance == null
            ? null : StatsDictionaries?.GetValue(StatsManager.instance)
                as SortedDictionary<string, Dictionary<string, int>>;
        if (dictionaries is null) return values;
        foreach (var upgrade in Catalog.All)
            if (upgrade.Pooled && dictionaries.TryGetValue(upgrade.Key, out var saved))
            {
                if (!TotalReaders.TryGetValue(upgrade.Key, out var total))
                {
                    total = null;
                    if (upgrade.Target is not null)
                    {
                        var type = upgrade.Target.GetType();
                        var method = type.GetMethod("GetTotalConnectedPlayerLevels",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                null, Type.EmptyTypes, null) ??
                            type.GetMethod("GetTotalActivePlayerLevels",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                null, Type.EmptyTypes, null);
                        if (method is not null && !method.IsStatic && method.ReturnType == typeof(int))
                            total = Delegate.CreateDelegate(typeof(Func<int>), upgrade.Target,
                                method, false) as Func<int>;
                    }
                    TotalReaders[upgrade.Key] = total;
                }
                values[upgrade.Key] = total is null ? PooledDisplayPolicy.Total(saved, ConnectedTeam.UpgradeIds(saved)) : Math.Max(0, total());
            }
        return values;
    }

    /// <summary>
    /// Totals are accepted only from the current master client, and only by a non-host in a room.
    /// Negative values and keys not known as pooled are dropped.
    /// </summary>
    internal static void ReceiveHostTotals(int sender, Dictionary<string, int> totals)
    {
        if (!HostRules.Ready || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
            PhotonNetwork.MasterClient is null || sender != PhotonNetwork.MasterClient.ActorNumber) return;
        // This runs before storing, so a host change clears the old state rather than the newly
        // received totals.
        ResetSession();
        Catalog.RefreshForDisplay();
        var policy = new Dictionary<string, int>();
        foreach (var total in totals)
            if (total.Value >= 0 && Catalog.TryGet(total.Key, out var upgrade) && upgrade.Pooled) policy[total.Key] = total.Value;
        if (!PooledDisplayPolicy.Equal(_remote, policy)) UpgradePanelRefresh.Request();
        _remote = policy;
        _remoteValid = true;
        _remoteAt = Time.unscaledTime;
        _display = new Dictionary<string, int>(policy);
    }
}
