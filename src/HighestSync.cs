/*
 * Keeps each shared permanent upgrade at the highest level any player in the room holds,
 * optionally limited by a share cap. Clients report their own levels to the master client. The
 * host merges those reports with the levels it stores into per-key targets, raises every player
 * below a target and broadcasts the targets together with per-player levels that sit above them.
 * Clients store that broadcast and raise local copies to match. LateUpdate drives both sides on a
 * timer, and keys marked by Observe are processed on the next tick without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharedUpgradesFix;

internal sealed class HighestSync : MonoBehaviour
{
    /// <summary>
    /// Latest levels one actor reported, tagged with the owner id it reported for; a report whose
    /// owner differs from the current avatar's id is ignored.
    /// </summary>
    private sealed class PeerReport
    {
        internal string Owner;
        internal readonly Dictionary<string, int> Levels = new(StringComparer.Ordinal);
    }

    private const float HeartbeatSeconds = 5f;
    private const int MaxPlayers = 32;
    /// <summary>
    /// Reads the StatsManager's private stat table by reflection: upgrade key, then owner id, then
    /// level.
    /// </summary>
    private static readonly FieldInfo StatsDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
    /// <summary>
    /// Keyed by Photon actor number, not owner id, so departed actors can be pruned against the
    /// room's player list.
    /// </summary>
    private static readonly Dictionary<int, PeerReport> Reports = new();
    private static readonly Dictionary<string, int> Targets = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Dirty = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Warned = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted owner ids from the last host pass; a change in this list counts as a roster change
    /// and forces a full pass.
    /// </summary>
    private static string[] _owners = Array.Empty<string>();
    private static string[] _remoteOwners = Array.Empty<string>();
    private static Dictionary<string, int> _remoteTargets;
    private static Dictionary<string, Dictionary<string, int>> _remotePersonal;
    private static float _nextCheck;
    private static float _nextHeartbeat;
    private static bool _purchased;

    internal static bool Applying { get; private set; }

    /// <summary>
    /// Null when there is no StatsManager or the field does not hold the expected dictionary type,
    /// and every caller bails out on null.
    /// </summary>
    internal static SortedDictionary<string, Dictionary<string, int>> Stats =>
        StatsManager.instance == null ? null
        : StatsDictionaries?.GetValue(StatsManager.instance) as SortedDictionary<string, Dictionary<string, int>>;

    /// <summary>
    /// False until HostRules is ready, so nothing is observed, reported or accepted before the
    /// host's rules arrive.
    /// </summary>
    internal static bool HostOwns(string key) => HostRules.Ready && Catalog.TryGet(key, out var info) && Eligible(info);

    private static bool Eligible(UpgradeInfo info) => HostRules.Bool("ReconcileHighest", Plugin.ReconcileHighest.Value) &&
        UpgradeAuthority.CanApply(info) && UpgradeOptions.Enabled(info) && UpgradeOptions.Effective(info) == UpgradeHandling.SharedPermanent;

    /// <summary>
    /// Writes made inside TryApply are skipped through Applying, so the sync's own changes do not
    /// mark keys again. The dirty set stops growing at 512 keys.
    /// </summary>
    internal static void Observe(string key)
    {
        if (Applying || !HostOwns(key)) return;
        if (Dirty.Count < 512) Dirty.Add(key);
    }

    internal static void Request() => _nextCheck = 0f;

    /// <summary>
    /// Also forces the heartbeat, so a client reports every key and the host resends targets on the
    /// next tick.
    /// </summary>
    internal static void RequestSnapshot() => _nextCheck = _nextHeartbeat = 0f;

    internal static void ResetHostState()
    {
        Reports.Clear();
        Targets.Clear();
        Dirty.Clear();
        _owners = _remoteOwners = Array.Empty<string>();
        _remoteTargets = null;
        _remotePersonal = null;
        _purchased = false;
        // Zeroed timers make the next LateUpdate run a full pass with a heartbeat.
        _nextCheck = _nextHeartbeat = 0f;
    }

    /// <summary>
    /// Host-side purchase handling: it finds the strongest level anyone holds, including unconsumed
    /// reports, and raises the buyer to whichever is higher, the buyer's own increment or the
    /// shared increment. It returns true when the buyer is already at max level.
    /// </summary>
    internal static bool RecordPurchase(string key, string owner)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Applying ||
            !ChargeLedgerModel.ValidOwner(owner) || !Catalog.TryGet(key, out var info) ||
            !Eligible(info) || Stats is not { } stats || !stats.TryGetValue(key, out var levels) ||
            PunManager.instance == null) return false;

        int current = Current(levels, owner), maximum = info.MaxLevel();
        if (maximum > 0 && current >= maximum) return true;

        Targets.TryGetValue(key, out int strongest);
        foreach (var pair in Players())
            strongest = Math.Max(strongest, Observed(key, levels, pair.Key, pair.Value));

        var intended = SyncPolicy.Increment(strongest, UpgradeOptions.ShareCap(info));
        var resulting = Math.Max(SyncPolicy.Increment(current, maximum), intended);
        // A failed apply only counts as failure if the buyer's stored level did not rise anyway.
        if (resulting > current && !TryApply(info, owner, current, resulting) && Current(levels, owner) <= current)
            return false;

        if (intended > 0) Targets[key] = intended;
        // Makes the next host pass rebroadcast targets even if no target value changed.
        _purchased = true;
        Observe(key);
        return true;
    }

    private void LateUpdate()
    {
        try
        {
            if (!HostRules.Ready) return;
            if (Stats is not { } stats || PunManager.instance == null || SemiFunc.PlayerAvatarLocal() == null) return;
            float now = Time.unscaledTime;
            bool full = now >= _nextCheck, heartbeat = now >= _nextHeartbeat;
            // Ticks with no timer due and no dirty keys do nothing.
            if (!full && Dirty.Count == 0 && !heartbeat) return;
            if (full) _nextCheck = now + HostRules.Interval(Plugin.ReconcileSeconds.Value);
            if (heartbeat) _nextHeartbeat = now + HeartbeatSeconds;
            if (SemiFunc.IsMasterClientOrSingleplayer()) UpdateHost(stats, full, heartbeat);
            else UpdateClient(stats, heartbeat);
        }
        catch (Exception error)
        {
            // Passed "tick" as the key, so repeated tick failures are logged only once.
            Warn("tick", error);
        }
    }

    /// <summary>
    /// Maps owner ids to avatars whose owning actor is still in the room, skipping invalid ids and
    /// stopping at 32 entries. Two avatars with the same id leave the later one.
    /// </summary>
    internal static Dictionary<string, PlayerAvatar> Players()
    {
        var result = new Dictionary<string, PlayerAvatar>(StringComparer.Ordinal);
        if (!PhotonNetwork.InRoom) return result;
        var room = PhotonNetwork.CurrentRoom.Players;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (player == null || player.photonView == null) continue;
            int actor = player.photonView.OwnerActorNr;
            if (!room.ContainsKey(actor)) continue;
            var owner = SemiFunc.PlayerGetSteamID(player);
            if (ChargeLedgerModel.ValidOwner(owner) && result.Count < MaxPlayers) result[owner] = player;
        }
        return result;
    }

    private static void UpdateHost(SortedDictionary<string, Dictionary<string, int>> stats, bool full, bool heartbeat)
    {
        if (!PhotonNetwork.InRoom) { Dirty.Clear(); return; }
        var players = Players();
        var owners = players.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray();
        bool roster = !_owners.SequenceEqual(owners);
        _owners = owners;
        // A join or leave promotes the pass to full so newcomers are compared on every key.
        full |= roster;
        if (full) Catalog.RefreshForDisplay();
        var keys = full ? Catalog.All.Select(info => info.Key).ToArray() : Dirty.ToArray();
        Dirty.Clear();
        bool recalculate = roster || _purchased;
        _purchased = false;

        if (full)
        {
            // Reports from actors no longer in the room are dropped only on full passes.
            foreach (var actor in Reports.Keys.Where(actor => !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor)).ToArray())
                Reports.Remove(actor);
            foreach (string key in Targets.Keys.Where(key => !HostOwns(key) || !stats.ContainsKey(key)).ToArray())
                recalculate |= Targets.Remove(key);
        }

        foreach (var key in keys)
        {
            if (!Catalog.TryGet(key, out var info) || !Eligible(info) || !stats.TryGetValue(key, out var levels)) continue;
            // The search starts from the existing target, so targets do not drop just because the
            // player who set them left. Example: target 2, players A=2, B=3, C=3. A becomes the
            // source on the tie, B replaces A with 3, and C is skipped because an equal level
            // never replaces an existing source.
            Targets.TryGetValue(key, out int strongest);
            string source = null;
            foreach (var owner in players)
            {
                // consume removes the report entry once read, so each reported level counts in one
                // pass only.
                int level = Observed(key, levels, owner.Key, owner.Value, consume: true);
                if (level < strongest || (level == strongest && source != null)) continue;
                strongest = level;
                source = owner.Key;
            }

            var cap = UpgradeOptions.ShareCap(info);
            // Example: strongest 5 with share cap 3 gives a target of 3.
            int next = cap > 0 ? Math.Min(strongest, cap) : strongest;
            if (next <= 0) { recalculate |= Targets.Remove(key); continue; }

            if (!Targets.TryGetValue(key, out var existing) || existing != next) { Targets[key] = next; recalculate = true; }
            foreach (var owner in players)
            {
                int current = Current(levels, owner.Key);
                // A popup is only sent after a successful raise, and never to the source player.
                // It shows the levels gained, for example target 4 with a player at 1 shows 3.
                if (next <= current || !TryApply(info, owner.Key, current, next) || !Plugin.SendPopups.Value || source == owner.Key) continue;
                Net.SendShared(owner.Key, source != null && players.TryGetValue(source, out var player) ? SemiFunc.PlayerGetName(player) : "A teammate", info.DisplayName, next - current);
            }
        }

        if (recalculate || heartbeat) Net.SendTargets(_owners, Targets, PersonalRows(stats));
    }

    /// <summary>
    /// For each rostered owner, lists up to 512 keys where that owner holds more than the shared
    /// target, as rows of owner, keys and levels. Owners with no such keys send no row.
    /// </summary>
    private static object[] PersonalRows(SortedDictionary<string, Dictionary<string, int>> stats)
    {
        var rows = new List<object>();
        foreach (var owner in _owners)
        {
            var keys = new List<string>();
            var levels = new List<int>();
            foreach (var target in Targets)
            {
                if (keys.Count >= 512 || !stats.TryGetValue(target.Key, out var values)) continue;
                int level = Current(values, owner);
                if (level <= target.Value) continue;
                keys.Add(target.Key);
                levels.Add(level);
            }
            if (keys.Count > 0) rows.Add(new object[] { owner, keys.ToArray(), levels.ToArray() });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Returns the higher of the stored level and a pending report, but only if the report came
    /// from this avatar's actor for this same owner id.
    /// </summary>
    private static int Observed(string key, Dictionary<string, int> levels, string owner, PlayerAvatar avatar, bool consume = false)
    {
        int current = Current(levels, owner);
        if (!Reports.TryGetValue(avatar.photonView.OwnerActorNr, out var report) || report.Owner != owner ||
            !report.Levels.TryGetValue(key, out int reported)) return current;
        if (consume) report.Levels.Remove(key);
        return Math.Max(current, reported);
    }

    private static void UpdateClient(SortedDictionary<string, Dictionary<string, int>> stats, bool heartbeat)
    {
        // Dirty is cleared even when there is no master client, so those keys wait for the next
        // heartbeat.
        var dirty = Dirty.ToArray(); Dirty.Clear();
        var host = PhotonNetwork.MasterClient;
        if (host == null) return;
        string owner = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal());
        if ((heartbeat || dirty.Length > 0) && ChargeLedgerModel.ValidOwner(owner))
        {
            var reported = new Dictionary<string, int>(StringComparer.Ordinal);
            // A heartbeat reports every stat key; otherwise only dirty keys. Only host-owned keys
            // with a positive level are included.
            foreach (var key in heartbeat ? stats.Keys.AsEnumerable() : dirty)
                if (HostOwns(key) && stats.TryGetValue(key, out var levels) && Current(levels, owner) is var level && level > 0)
                    reported[key] = level;
            // Sent only to the master client's actor.
            Net.SendLevels("report", owner, reported, new[] { host.ActorNumber });
        }
        ApplyRemote(stats);
    }

    /// <summary>
    /// Accepted only on the host, and only when the owner's avatar belongs to the sending actor, so
    /// one actor cannot report for another player's id.
    /// </summary>
    internal static void ReceiveReport(int actor, string owner, Dictionary<string, int> levels)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !HostRules.Ready || levels.Count == 0 ||
            !ChargeLedgerModel.ValidOwner(owner) || !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor)) return;
        var avatar = SemiFunc.PlayerAvatarGetFromSteamID(owner);
        if (avatar == null || avatar.photonView == null || avatar.photonView.OwnerActorNr != actor) return;
        if (!Reports.TryGetValue(actor, out var report) || report.Owner != owner) Reports[actor] = report = new PeerReport { Owner = owner };
        foreach (var pair in levels)
        {
            if (!HostOwns(pair.Key) || pair.Value <= 0 || !Catalog.TryGet(pair.Key, out var info)) continue;
            int maximum = info.MaxLevel();
            // Example: max level 10 and a reported 14 is stored as 10.
            int value = maximum > 0 ? Math.Min(maximum, pair.Value) : pair.Value;
            // New keys stop being added at 512, but keys already present keep updating, and a
            // stored value never decreases.
            if (report.Levels.Count < 512 || report.Levels.ContainsKey(pair.Key))
                report.Levels[pair.Key] = report.Levels.TryGetValue(pair.Key, out var existing) ? Math.Max(existing, value) : value;
            // Marks the key so the next host tick processes it without waiting for the full timer.
            Observe(pair.Key);
        }
    }

    internal static void ReceiveTargets(int sender, object payload)
    {
        // Only accepted from the current master client, with 3 or 4 elements: unique valid owner
        // ids (at most 32) and encoded targets, plus optional personal rows.
        if (!HostRules.Ready || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
            PhotonNetwork.MasterClient?.ActorNumber != sender || payload is not object[] values ||
            values.Length is not 3 and not 4 || values[0] is not string[] owners || owners.Length > MaxPlayers ||
            owners.Any(owner => !ChargeLedgerModel.ValidOwner(owner)) || owners.Distinct(StringComparer.Ordinal).Count() != owners.Length ||
            !Net.TryDecode(values[1], values[2], out Dictionary<string, int> targets)) return;

        var personal = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        if (values.Length == 4)
        {
            if (values[3] is not object[] rows || rows.Length > MaxPlayers) return;
            foreach (var row in rows)
            {
                // Any malformed, unknown or duplicate row rejects the whole payload, leaving the
                // previous remote state in place.
                if (row is not object[] data || data.Length != 3 || data[0] is not string owner ||
                    !owners.Contains(owner) || personal.ContainsKey(owner) ||
                    !Net.TryDecode(data[1], data[2], out Dictionary<string, int> levels)) return;
                personal.Add(owner, levels);
            }
        }

        // All three fields are replaced together, and only after the full payload has been
        // checked.
        _remoteOwners = (string[])owners.Clone();
        _remotePersonal = personal;
        _remoteTargets = targets;
        if (Stats is { } stats && PunManager.instance != null) ApplyRemote(stats);
    }

    /// <summary>
    /// Only ever raises levels. Owners absent locally are skipped, and personal levels above the
    /// target are used only when a share cap applies, clamped to max level.
    /// </summary>
    private static void ApplyRemote(SortedDictionary<string, Dictionary<string, int>> stats)
    {
        if (_remoteTargets == null || _remoteTargets.Count == 0) return;
        var players = Players();
        foreach (var target in _remoteTargets)
        {
            if (!Catalog.TryGet(target.Key, out var info) || !Eligible(info) || !stats.TryGetValue(target.Key, out var values)) continue;
            var cap = UpgradeOptions.ShareCap(info);
            var shared = cap > 0 ? Math.Min(cap, target.Value) : target.Value;
            foreach (var owner in _remoteOwners)
            {
                if (!players.ContainsKey(owner)) continue;
                int desired = shared;
                if (cap > 0 && _remotePersonal.TryGetValue(owner, out var personal) &&
                    personal.TryGetValue(target.Key, out int retained)) {
                    int max = info.MaxLevel();
                    desired = Math.Max(shared, max > 0 ? Math.Min(max, retained) : retained);
                }
                int current = Current(values, owner);
                if (desired > current) TryApply(info, owner, current, desired);
            }
        }
    }

    /// <summary>
    /// A missing owner and a negative stored value both read as 0.
    /// </summary>
    private static int Current(Dictionary<string, int> levels, string owner) => levels.TryGetValue(owner, out int value) ? Math.Max(0, value) : 0;

    /// <summary>
    /// Applying stays true during the write so Observe ignores the changes it causes. It is reset
    /// in finally even when Apply throws.
    /// </summary>
    private static bool TryApply(UpgradeInfo info, string owner, int current, int target)
    {
        try { Applying = true; UpgradeAuthority.Apply(info, owner, current, target); UpgradePanelRefresh.Request(); return true; }
        catch (Exception error) { Warn(info.Key, error); return false; }
        finally { Applying = false; }
    }

    /// <summary>
    /// Logs one warning per key for the whole session, because Warned is never cleared in this
    /// class.
    /// </summary>
    private static void Warn(string key, Exception error)
    {
        if (Warned.Add(key)) Plugin.Log.LogWarning($"Permanent upgrade sync could not apply {key}: {error.GetBaseException().Message}");
    }
}
