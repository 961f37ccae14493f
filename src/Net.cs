/*
 * Carries a shared-upgrades feature over Photon custom events and takes over permanent upgrade
 * pickups when the host tracks them. Net uses two event codes. One carries pop-up notices to the
 * owner of the recipient's avatar. The other carries tagged sync messages, which OnEvent routes by
 * their kind string to HostRules, ChargeLedger, HighestSync, TeamContributionSync and
 * TeamUpgradeDisplay; apart from config traffic, these wait until HostRules.Ready. Level tables
 * travel as parallel key and value arrays of at most 512 entries and are checked by TryDecode.
 * PermanentPickups patches ItemUpgrade.PlayerUpgrade to remember the running item, and prefixes
 * the matching upgrade callbacks so that Claim can skip the native callback.
 */
using ExitGames.Client.Photon;
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace SharedUpgradesFix
{
    internal static class Net
    {
        /// <summary>
        /// Event code for pop-up notices. Magic must be the first payload element, or a receiver
        /// ignores the notice.
        /// </summary>
        const byte EventCode = 169;
        const string Magic = "BSMUPGRADES_POPUP_1";
        /// <summary>
        /// Event code for all state sync traffic. Each payload starts with SyncMagic, then a kind
        /// string.
        /// </summary>
        const byte SyncCode = 170;
        const string SyncMagic = "BSMUPGRADES_SYNC_2";
        /// <summary>
        /// A failed subscription is only logged, so no pop-ups or sync messages are received.
        /// </summary>
        public static void Register() { try { PhotonNetwork.NetworkingClient.EventReceived += OnEvent; } catch (Exception e) { Plugin.Log.LogWarning("Couldn't listen for share pop-ups: " + e.Message); } }
        public static void SendShared(string steamId, string buyer, string upgrade, int amount)
        {
            PlayerAvatar recipient = SemiFunc.PlayerAvatarGetFromSteamID(steamId);
            if (recipient == null) return;
            // For example, buyer X, upgrade Health and amount 3 give "X shared Health (+3)"; an
            // amount of 1 or less adds no suffix.
            string message = buyer + " shared " + upgrade + (amount > 1 ? string.Format(" (+{0})", amount) : "");
            // A local recipient gets the pop-up directly, gated by its own ShowPopups setting, and
            // no event is sent.
            if (recipient == SemiFunc.PlayerAvatarLocal()) { if (Plugin.ShowPopups.Value) Popups.Show(message); return; }
            Player owner = recipient.photonView != null ? recipient.photonView.Owner : null;
            // Without an owner or a room, the notice is dropped silently.
            if (owner == null || !PhotonNetwork.InRoom) return;
            RaiseEventOptions target = new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } };
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Magic, message }, target, SendOptions.SendReliable);
        }
        static void OnEvent(EventData e)
        {
            if (!PhotonNetwork.InRoom) return;
            if (e.Code == SyncCode) {
                try {
                    object[] data = e.CustomData as object[];
                    // Every sync message needs at least three elements and the SyncMagic tag;
                    // anything else is ignored.
                    if (data == null || data.Length < 3 || data[0] as string != SyncMagic) return;
                    // Config and config-request messages are handled before the Ready check, so
                    // rules can be exchanged while everything else is still gated. A request is
                    // accepted only with version 1.
                    if (data[1] as string == "config" && data.Length == 3) { HostRules.Receive(e.Sender, data[2]); return; }
                    if (data[1] as string == "configrequest" && data[2] is int version && data.Length == 3 && version == 1) { HostRules.ReceiveRequest(e.Sender); return; }
                    if (!HostRules.Ready) return;
                    // Each kind needs an exact payload length, and a mismatch drops the message.
                    // Decode turns an invalid table into an empty dictionary, so handlers get
                    // empty data instead of nothing.
                    if (data[1] as string == "charges" && data.Length == 3) ChargeLedger.ReceiveState(e.Sender, data[2]);
                    else if (data[1] as string == "chargebuy" && data.Length == 3) ChargeLedger.ReceivePurchase(e.Sender, data[2]);
                    else if (data[1] as string == "chargespent" && data.Length == 3) ChargeLedger.ReceiveSpend(e.Sender, data[2]);
                    else if (data[1] as string == "report" && data.Length == 5 && data[2] is string id) HighestSync.ReceiveReport(e.Sender, id, Decode(data[3], data[4]));
                    else if (data[1] as string == "poolreport" && data.Length == 5 && data[2] is string poolId) TeamContributionSync.ReceiveReport(e.Sender, poolId, Decode(data[3], data[4]));
                    else if (data[1] as string == "poolstate" && data.Length == 3 && PhotonNetwork.MasterClient != null && e.Sender == PhotonNetwork.MasterClient.ActorNumber && data[2] is object[] rows && rows.Length <= 32)
                        foreach (object obj in rows) {
                            // Each row must be [id, keys, values]. A malformed row is skipped on
                            // its own, and the other rows still apply.
                            if (!(obj is object[] row) || row.Length != 3 || !(row[0] is string rowId)) continue;
                            TeamContributionSync.ReceiveState(e.Sender, rowId, Decode(row[1], row[2]));
                        }
                    else if (data[1] as string == "pooled" && data.Length == 4) TeamUpgradeDisplay.ReceiveHostTotals(e.Sender, Decode(data[2], data[3]));
                    else if (data[1] as string == "targets" && data.Length == 3) HighestSync.ReceiveTargets(e.Sender, data[2]);
                } catch (Exception ex) { Plugin.Debug("State message ignored: " + ex.GetBaseException().Message); }
                // Sync events return here, so they never reach the pop-up path.
                return;
            }
            if (e.Code != EventCode || !Plugin.ShowPopups.Value) return;
            // Pop-ups are shown only when the master client raised them.
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            object[] values = e.CustomData as object[];
            if (values != null && values.Length >= 2 && values[0] as string == Magic && values[1] is string message) Popups.Show(message);
        }
        /// <summary>
        /// With actors null, the event goes to every other player; otherwise it goes to the listed
        /// actors.
        /// </summary>
        internal static void SendConfig(string kind, object payload, int[] actors)
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, kind, payload },
                new RaiseEventOptions { TargetActors = actors, Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        /// <summary>
        /// Sends [magic, kind, id, keys, values], the five-element shape the report and poolreport
        /// branches expect. Only the first 512 entries in dictionary order go out, matching
        /// TryDecode's limit, and an empty table sends nothing.
        /// </summary>
        internal static void SendLevels(string kind, string id, Dictionary<string, int> levels, int[] actors)
        {
            if (!PhotonNetwork.InRoom || levels.Count == 0) return;
            var selected = levels.Take(512).ToArray();
            PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, kind, id,
                selected.Select(row => row.Key).ToArray(), selected.Select(row => row.Value).ToArray() },
                new RaiseEventOptions { TargetActors = actors }, SendOptions.SendReliable);
        }
        /// <summary>
        /// Master only. Sorting keys ordinally before taking 512 makes the truncated subset the
        /// same on every send. The payload is wrapped as one object[], so it arrives as the
        /// three-element "targets" message, and a null personal is sent as an empty array.
        /// </summary>
        internal static void SendTargets(string[] owners, Dictionary<string, int> targets, object[] personal = null)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            var selected = targets.OrderBy(pair => pair.Key, StringComparer.Ordinal).Take(512).ToArray();
            SendConfig("targets", new object[] { owners, selected.Select(row => row.Key).ToArray(),
                selected.Select(row => row.Value).ToArray(), personal ?? Array.Empty<object>() }, null);
        }
        /// <summary>
        /// Keys and Values of the same unchanged dictionary enumerate in matching order, so the
        /// arrays stay paired. There is no 512 cap here; a receiver's TryDecode rejects a larger
        /// table, and it decodes to an empty one.
        /// </summary>
        internal static void SendPooledTotals(Dictionary<string, int> totals)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, "pooled",
                totals.Keys.ToArray(), totals.Values.ToArray() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        /// <summary>
        /// Each row should be an object[] of [id, key array, value array]. Receivers drop the whole
        /// message if it has more than 32 rows.
        /// </summary>
        internal static void SendPooledStates(object[] rows)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(SyncCode, new object[] { SyncMagic, "poolstate", rows },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        static Dictionary<string, int> Decode(object keys, object values)
        {
            return TryDecode(keys, values, out Dictionary<string, int> levels) ? levels : new Dictionary<string, int>();
        }
        /// <summary>
        /// Accepts only a string[] and int[] of equal length up to 512. Every key must pass
        /// ChargeLedgerModel.ValidKey, every value must be non-negative, and keys must be unique.
        /// Any failure rejects the whole table and leaves levels null; for example, values [1, -1]
        /// fail at the second entry.
        /// </summary>
        internal static bool TryDecode(object keyData, object valueData, out Dictionary<string, int> levels)
        {
            levels = null;
            if (!(keyData is string[] keys && valueData is int[] values) ||
                keys.Length != values.Length || keys.Length > 512) return false;
            var result = new Dictionary<string, int>(keys.Length, StringComparer.Ordinal);
            for (int i = 0; i < keys.Length; i++)
            {
                if (!ChargeLedgerModel.ValidKey(keys[i]) || values[i] < 0 || !result.TryAdd(keys[i], values[i])) return false;
            }
            levels = result;
            return true;
        }
    }
    internal static class PermanentPickups
    {
        /// <summary>
        /// Maps each patched vanilla callback to the upgrade key from
        /// UpgradeAuthority.TryNativeKey. Install fills it and VanillaUse reads it.
        /// </summary>
        static readonly Dictionary<MethodBase, string> Vanilla = new Dictionary<MethodBase, string>();
        static readonly string[] VanillaTypes = { "ItemUpgradeDeathHeadBattery", "ItemUpgradeMapPlayerCount", "ItemUpgradePlayerCrouchRest", "ItemUpgradePlayerEnergy", "ItemUpgradePlayerExtraJump", "ItemUpgradePlayerGrabRange", "ItemUpgradePlayerGrabStrength", "ItemUpgradePlayerGrabThrow", "ItemUpgradePlayerHealth", "ItemUpgradePlayerSprintSpeed", "ItemUpgradePlayerTumbleClimb", "ItemUpgradePlayerTumbleLaunch", "ItemUpgradePlayerTumbleWings" };
        static PropertyInfo _repoId;
        /// <summary>
        /// The ItemUpgrade whose PlayerUpgrade is running right now, or null outside such a call.
        /// </summary>
        static ItemUpgrade _item;
        /// <summary>
        /// Master-only receipts, one per item, holding the view ID a purchase was recorded under.
        /// Weak keys mean an entry does not keep a destroyed item alive.
        /// </summary>
        static ConditionalWeakTable<ItemUpgrade, Receipt> _accepted = new ConditionalWeakTable<ItemUpgrade, Receipt>();
        /// <summary>
        /// The room the receipts belong to; a different room object starts a fresh table.
        /// </summary>
        static object _room;
        static bool _warned;
        /// <summary>
        /// Read by reflection to find the buyer; Install requires it to be an int field.
        /// </summary>
        static readonly FieldInfo TogglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        sealed class Receipt { internal int ViewId; }
        internal static void Install(Harmony harmony, Assembly repo)
        {
            var vanilla = AccessTools.DeclaredMethod(typeof(ItemUpgrade), "PlayerUpgrade", Type.EmptyTypes);
            // Without PlayerUpgrade or an int toggle field, nothing is patched, and every pickup
            // keeps native handling.
            if (vanilla == null || TogglePlayer?.FieldType != typeof(int))
            {
                Plugin.Log.LogWarning("Permanent pickup receipts unavailable. Highest-level recovery remains active."); return;
            }
            // The finalizer restores the saved item even if PlayerUpgrade throws, so nested calls
            // leave _item correct.
            harmony.Patch(vanilla, prefix: new HarmonyMethod(typeof(PermanentPickups), nameof(Begin)),
                finalizer: new HarmonyMethod(typeof(PermanentPickups), nameof(End)));
            Assembly vanillaAssembly = typeof(ItemUpgrade).Assembly;
            foreach (string typeName in VanillaTypes)
            {
                var callback = AccessTools.DeclaredMethod(vanillaAssembly.GetType(typeName), "Upgrade", Type.EmptyTypes);
                if (callback == null || callback.IsStatic || callback.ReturnType != typeof(void)) continue;
                // A callback is taken over only in this exact shape: one callvirt to PunManager
                // that resolves to a key, exactly one ldc.i4.1, no branches, no field stores and
                // no calls outside SemiFunc. A callback of any other shape is left unpatched.
                var body = PatchProcessor.ReadMethodBody(callback).ToArray();
                var calls = body.Where(pair => pair.Key == OpCodes.Callvirt && pair.Value is MethodInfo method && method.DeclaringType == typeof(PunManager)).ToArray();
                if (calls.Length != 1 || !UpgradeAuthority.TryNativeKey((MethodInfo)calls[0].Value, out string key) ||
                    body.Count(pair => pair.Key == OpCodes.Ldc_I4_1) != 1 ||
                    body.Any(pair => pair.Key.FlowControl == FlowControl.Branch || pair.Key.FlowControl == FlowControl.Cond_Branch ||
                        pair.Key == OpCodes.Stfld || pair.Key == OpCodes.Stsfld ||
                        (pair.Key == OpCodes.Call && pair.Value is MethodInfo other && other.DeclaringType != typeof(SemiFunc)))) continue;
                harmony.Patch(callback, prefix: new HarmonyMethod(typeof(PermanentPickups), nameof(VanillaUse)) { priority = Priority.VeryHigh });
                Vanilla[callback] = key;
            }
            // REPOLib is optional, and repo may be null.
            Type repoItem = repo?.GetType("REPOLib.Modules.REPOLibItemUpgrade");
            if (repoItem == null) return;
            var repoCallback = AccessTools.DeclaredMethod(repoItem, "Upgrade", Type.EmptyTypes);
            _repoId = repoItem.GetProperty("UpgradeId", BindingFlags.Instance | BindingFlags.Public);
            if (repoCallback == null || repoCallback.IsStatic || repoCallback.ReturnType != typeof(void) || _repoId?.PropertyType != typeof(string)) return;
            Type repoPlayer = repo.GetType("REPOLib.Modules.PlayerUpgrade");
            MethodInfo addLevel = repoPlayer == null ? null : AccessTools.DeclaredMethod(repoPlayer, "AddLevel", new[] { typeof(PlayerAvatar), typeof(int) });
            if (addLevel == null) return;
            var repoCode = PatchProcessor.ReadMethodBody(repoCallback).ToArray();
            // The REPOLib callback must call AddLevel exactly once, with ldc.i4.1 right before it;
            // otherwise it is not patched.
            var repoCalls = Enumerable.Range(0, repoCode.Length).Where(i => Equals(repoCode[i].Value, addLevel)).ToArray();
            if (repoCalls.Length != 1 || repoCalls[0] < 1 || repoCode[repoCalls[0] - 1].Key != OpCodes.Ldc_I4_1)
            {
                Plugin.Log.LogWarning("REPOLib item callback changed. Permanent sharing will use level reconciliation for those items."); return;
            }
            // Runs at very high priority and is also ordered before the listed Harmony ID, so
            // Claim decides before that patch runs.
            harmony.Patch(repoCallback, prefix: new HarmonyMethod(typeof(PermanentPickups), nameof(RepoUse)) { priority = Priority.VeryHigh, before = new[] { "bulletbot.moreupgrades" } });
        }
        /// <summary>
        /// Saves the outer item in __state so End can restore it when the call finishes.
        /// </summary>
        static void Begin(ItemUpgrade __instance, out ItemUpgrade __state) { __state = _item; _item = __instance; }
        static void End(ItemUpgrade __state) { _item = __state; }
        /// <summary>
        /// The original is skipped only when the method is registered and Claim accepts it.
        /// </summary>
        static bool VanillaUse(Component __instance, MethodBase __originalMethod)
        { return !Vanilla.TryGetValue(__originalMethod, out string key) || !Claim(__instance, key); }
        static bool RepoUse(Component __instance)
        {
            // Outside PlayerUpgrade, or without a string id, the REPOLib callback runs natively.
            // An id of Foo claims the key "playerUpgradeFoo".
            if (_item == null || !(_repoId.GetValue(__instance) is string repoId)) return true;
            return !Claim(__instance, "playerUpgrade" + repoId);
        }
        /// <summary>
        /// Returns true to skip the native upgrade. Every check that fails returns false, so native
        /// handling stays the fallback.
        /// </summary>
        internal static bool Claim(Component callback, string key)
        {
            // The callback must sit on the same object as the running ItemUpgrade, so upgrades
            // started from elsewhere stay native.
            ItemUpgrade item = _item; if (!PhotonNetwork.InRoom || item == null || !item.isPlayerUpgrade || callback.GetComponent<ItemUpgrade>() != item) return false;
            try
            {
                if (!HighestSync.HostOwns(key)) return false;
                ItemToggle toggle = item.GetComponent<ItemToggle>();
                if (toggle == null || !toggle.toggleState) return false;
                PlayerAvatar buyer = SemiFunc.PlayerAvatarGetFromPhotonID((int)TogglePlayer.GetValue(toggle));
                Room room = PhotonNetwork.CurrentRoom;
                // The buyer comes from the Photon ID stored on the toggle and must still be a
                // player in the room.
                if (buyer == null || buyer.photonView == null || !room.Players.ContainsKey(buyer.photonView.OwnerActorNr)) return false;
                PhotonView view = item.GetComponentInParent<PhotonView>();
                if (view == null || view.ViewID <= 0) return false;
                // Non-master clients only skip the native upgrade. Only the master client records
                // the purchase.
                if (!PhotonNetwork.IsMasterClient) return true;
                if (!ReferenceEquals(_room, room)) { _accepted = new ConditionalWeakTable<ItemUpgrade, Receipt>(); _room = room; }
                if (_accepted.TryGetValue(item, out Receipt receipt))
                {
                    // A repeat claim for the same item and view ID is accepted without recording
                    // the purchase again. A different view ID replaces the old receipt.
                    if (receipt.ViewId == view.ViewID) return true;
                    _accepted.Remove(item);
                }
                _accepted.Add(item, new Receipt { ViewId = view.ViewID });
                // The receipt is added before recording. If HighestSync refuses the purchase, the
                // receipt is removed and the native upgrade runs.
                if (HighestSync.RecordPurchase(key, SemiFunc.PlayerGetSteamID(buyer))) return true;
                _accepted.Remove(item);
                return false;
            }
            catch (Exception e)
            {
                // On any exception, the receipt is cleared and the native upgrade runs; the
                // warning is logged only once.
                _accepted.Remove(item);
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Permanent pickup kept native handling: " + e.GetBaseException().Message); }
                return false;
            }
        }
    }
}
