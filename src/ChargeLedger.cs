using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix;

/// <summary>
/// The host's ledger of consumable charges: each real purchase grants one charge to every connected
/// player, each player's own spending is recorded, and late or returning players get the grants they
/// missed less their spending. The host raises its levels to the ledger and clients hold every connected
/// player at the host's count, so a spent charge is never refilled. A player without a row starts from
/// the level the host's game holds. The ledger lives in the game's stats, so it saves and loads with the run.
/// </summary>
internal sealed class ChargeLedger : MonoBehaviour
{
    private static readonly FieldInfo TogglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
    private static PropertyInfo _repoId;
    /// <summary>
    /// Only this mod's charge-based consumables are kept; others, such as a cooldown-based Second
    /// Chance, keep their native behaviour.
    /// </summary>
    private static Assembly _chargeOwner;
    private static bool _changed, _warned;
    private static float _nextTick;

    internal static bool Applying { get; private set; }

    internal static void Apply(Harmony harmony, Assembly repoLib, Assembly moreUpgrades)
    {
        _chargeOwner = null;
        var item = repoLib?.GetType("REPOLib.Modules.REPOLibItemUpgrade");
        var upgrade = repoLib?.GetType("REPOLib.Modules.PlayerUpgrade");
        if (item == null || upgrade == null || moreUpgrades == null) return;
        _repoId = item.GetProperty("UpgradeId", BindingFlags.Instance | BindingFlags.Public);
        // The pickup is claimed before the bulletbot.moreupgrades prefix on the same callback.
        harmony.Patch(AccessTools.DeclaredMethod(item, "Upgrade", Type.EmptyTypes),
            prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(Pickup)) { priority = Priority.High, before = new[] { "bulletbot.moreupgrades" } });
        harmony.Patch(AccessTools.DeclaredMethod(upgrade, "ApplyUpgrade", new[] { typeof(string), typeof(int) }),
            prefix: new HarmonyMethod(typeof(ChargeLedger), nameof(Changing)));
        _chargeOwner = moreUpgrades;
    }

    /// <summary>
    /// The host's own view, sent with its rules: a tracked consumable that this plugin can apply.
    /// </summary>
    internal static bool OwnsCandidate(string key) =>
        _chargeOwner != null && SyncPolicy.Consumable(key) && Catalog.TryGet(key, out var info) && info.Owner == _chargeOwner &&
        UpgradeAuthority.CanApply(info) && UpgradeOptions.Enabled(info) && Plugin.TrackConsumableCharges.Value;

    internal static bool Owns(string key) =>
        HostRules.Remote ? HostRules.TryRule(key, out var rule) && rule.Charges : OwnsCandidate(key);

    /// <summary>
    /// The ledger's tables in the game's stats: "bought" (the run's purchases), and per player
    /// "seen" (purchases accounted for) and "charges" (what they should hold).
    /// </summary>
    private static Dictionary<string, int> Table(SortedDictionary<string, Dictionary<string, int>> stats, string key, string part)
    {
        var name = "chargeLedger " + part + " " + key;
        if (!stats.TryGetValue(name, out var table)) stats[name] = table = new Dictionary<string, int>(StringComparer.Ordinal);
        return table;
    }

    private static Dictionary<string, int> Charges(SortedDictionary<string, Dictionary<string, int>> stats, string key, IEnumerable<string> owners)
    {
        var charges = Table(stats, key, "charges");
        stats.TryGetValue(key, out var levels);
        foreach (var owner in owners)
            if (!charges.ContainsKey(owner)) charges[owner] = levels == null ? 0 : Math.Max(0, Read(levels, owner));
        return charges;
    }

    private static int Read(Dictionary<string, int> table, string owner) => table.TryGetValue(owner, out var value) ? value : 0;

    private static bool Pickup(Component __instance)
    {
        var key = "playerUpgrade" + _repoId.GetValue(__instance);
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || !Owns(key)) return true;
        var toggle = __instance.GetComponent<ItemToggle>();
        if (toggle == null || !toggle.toggleState) return true;
        var buyer = SemiFunc.PlayerAvatarGetFromPhotonID((int)TogglePlayer.GetValue(toggle));
        // Every game skips the native charge; only the buyer's own game reports the pickup.
        if (buyer != null && buyer.photonView != null && buyer.photonView.IsMine)
        {
            if (PhotonNetwork.IsMasterClient) RecordPurchase(key, SemiFunc.PlayerGetSteamID(buyer));
            else Net.SendConfig("chargebuy", key, new[] { PhotonNetwork.MasterClient.ActorNumber });
        }
        return false;
    }

    /// <summary>
    /// A drop of the local player's own charges that the ledger did not make is their spending.
    /// </summary>
    private static void Changing(object __instance, string __0, int __1)
    {
        var key = MoreInterop.UpgradeKey(__instance);
        if (Applying || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || key == null || !Owns(key) ||
            HighestSync.Stats is not { } stats || !stats.TryGetValue(key, out var levels)) return;
        var local = SemiFunc.PlayerAvatarLocal();
        int before = Read(levels, __0);
        if (__1 >= before || local == null || SemiFunc.PlayerGetSteamID(local) != __0) return;
        if (PhotonNetwork.IsMasterClient) RecordSpend(key, __0, before - __1);
        else Net.SendConfig("chargespent", new object[] { key, before - __1 }, new[] { PhotonNetwork.MasterClient.ActorNumber });
    }

    private static void RecordPurchase(string key, string buyer)
    {
        if (HighestSync.Stats is not { } stats || !Catalog.TryGet(key, out var info)) return;
        var bought = Table(stats, key, "bought");
        int purchases = bought["run"] = Read(bought, "run") + 1;
        var charges = Charges(stats, key, HighestSync.Players().Keys);
        int modMax = HostRules.Bool("CapAtModMaxLevel", Plugin.CapAtModMaxLevel.Value) ? info.MaxLevel() : 0;
        foreach (var owner in HighestSync.Players().Keys)
        {
            // The buyer's own charge is held only to the mod's maximum, the shared ones to the share limit.
            charges[owner] = ChargeLedgerModel.Grant(Read(charges, owner), 1, owner == buyer ? modMax : UpgradeOptions.ShareCap(info), true);
            Table(stats, key, "seen")[owner] = purchases;
        }
        Plugin.Debug($"Consumable {key} bought by {buyer}: purchase {purchases}.");
        Changed();
    }

    private static void RecordSpend(string key, string owner, int spent)
    {
        if (HighestSync.Stats is not { } stats) return;
        var charges = Charges(stats, key, new[] { owner });
        charges[owner] = ChargeLedgerModel.Spend(Read(charges, owner), spent);
        Changed();
    }

    private static void Changed() { _changed = true; _nextTick = 0f; }

    private static string SenderOwner(int sender) =>
        HighestSync.Players().FirstOrDefault(pair => pair.Value.photonView.OwnerActorNr == sender).Key;

    internal static void ReceivePurchase(int sender, object payload)
    {
        if (!PhotonNetwork.IsMasterClient || payload is not string key || !Owns(key) || SenderOwner(sender) is not { } buyer) return;
        RecordPurchase(key, buyer);
    }

    internal static void ReceiveSpend(int sender, object payload)
    {
        if (!PhotonNetwork.IsMasterClient || payload is not object[] { Length: 2 } data || data[0] is not string key ||
            data[1] is not int spent || spent <= 0 || !Owns(key) || SenderOwner(sender) is not { } owner) return;
        RecordSpend(key, owner, spent);
    }

    /// <summary>
    /// The host grants what connected players missed, raises its own levels to the ledger and
    /// sends the ledger on any change.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 1f;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || HighestSync.Stats is not { } stats) return;
        bool history = HostRules.Bool("GrantConsumablesToLateJoiners", Plugin.GrantConsumablesToLateJoiners.Value);
        var owners = HighestSync.Players().Keys.ToArray();
        foreach (var info in Catalog.All.Where(info => Owns(info.Key)).ToArray())
        {
            int purchases = Read(Table(stats, info.Key, "bought"), "run");
            var seen = Table(stats, info.Key, "seen");
            var charges = Charges(stats, info.Key, owners);
            foreach (var owner in owners)
            {
                int missed = purchases - Read(seen, owner);
                if (missed > 0)
                {
                    charges[owner] = ChargeLedgerModel.Grant(Read(charges, owner), missed, UpgradeOptions.ShareCap(info), history);
                    seen[owner] = purchases;
                    _changed = true;
                }
                Hold(info, owner, Read(charges, owner));
            }
        }
        if (!_changed) return;
        _changed = false;
        Send(null);
    }

    /// <summary>
    /// The connected players' charges as parallel arrays of keys, owners and charges.
    /// </summary>
    internal static void Send(int[] actors)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || HighestSync.Stats is not { } stats) return;
        var owners = HighestSync.Players().Keys.ToArray();
        var rows = (from info in Catalog.All where Owns(info.Key)
                    let charges = Charges(stats, info.Key, owners)
                    from owner in owners
                    select (info.Key, owner, Read(charges, owner))).Take(512).ToArray();
        Net.SendConfig("charges", new object[] { rows.Select(r => r.Key).ToArray(), rows.Select(r => r.owner).ToArray(),
            rows.Select(r => r.Item3).ToArray() }, actors);
    }

    /// <summary>
    /// Accepted only from the current master, and whole or not at all.
    /// </summary>
    internal static void ReceiveState(int sender, object payload)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient?.ActorNumber != sender ||
            payload is not object[] { Length: 3 } data || data[0] is not string[] keys || data[1] is not string[] owners ||
            data[2] is not int[] charges || keys.Length != owners.Length || keys.Length != charges.Length || keys.Length > 512 ||
            keys.Any(key => !ChargeLedgerModel.ValidKey(key)) || owners.Any(owner => !ChargeLedgerModel.ValidOwner(owner)) ||
            charges.Any(charge => charge < 0)) return;
        var players = HighestSync.Players();
        for (int i = 0; i < keys.Length; i++)
            if (Owns(keys[i]) && Catalog.TryGet(keys[i], out var info) && players.ContainsKey(owners[i])) Hold(info, owners[i], charges[i]);
    }

    /// <summary>
    /// The host only raises its levels; a client also lowers them to the host's count.
    /// </summary>
    private static void Hold(UpgradeInfo info, string owner, int charges)
    {
        if (HighestSync.Stats is not { } stats || !stats.TryGetValue(info.Key, out var levels)) return;
        int current = Math.Max(0, Read(levels, owner));
        if (charges == current || charges < current && PhotonNetwork.IsMasterClient) return;
        try { Applying = true; UpgradeAuthority.Apply(info, owner, current, charges); UpgradePanelRefresh.Request(); }
        catch (Exception error)
        {
            if (!_warned) { _warned = true; Plugin.Log.LogWarning($"Consumable ledger could not apply {info.Key}: {error.GetBaseException().Message}"); }
        }
        finally { Applying = false; }
    }

    /// <summary>
    /// Hides zero remaining life charges from the upgrade panel.
    /// </summary>
    internal static Dictionary<string, int> Display(string steamId, Dictionary<string, int> levels) =>
        HostRules.Ready && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value)
            ? levels.Where(pair => !SyncPolicy.Consumable(pair.Key) || pair.Value > 0).ToDictionary(pair => pair.Key, pair => pair.Value)
            : levels;
}
