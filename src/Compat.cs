/*
 * Keeps clients' upgrade-sharing behaviour in line with the room host and steers around the
 * MoreUpgrades mod's own sharing. HostRules runs once a second. On the master client it packs the
 * local settings and upgrade catalog into a ten-slot payload and resends it when it changes or
 * every five seconds. A remote client keeps asking the host until Receive validates that payload
 * and stores it as per-key rules. The queries and handlers first call Session, which drops cached
 * rules and request history whenever the room, master or role changes. MoreInterop reads
 * MoreUpgrades' fields by reflection and rewrites its sharing-setting check to call ConfigBool,
 * which defers to these rules and to the other sync components.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SharedUpgradesFix {
  internal sealed class HostRules : MonoBehaviour {
    /// <summary>
    /// The order must match the flag array built in Capture, because Bool and Receive look a flag
    /// up by its position here; reordering either side misreads every received flag.
    /// </summary>
    private static readonly string[] Names={"EnableSharing","ShareModded","CapAtModMaxLevel","ReconcileHighest","SyncTeamContributions","RepairSlrTeamIdentity","RepairMoreItemValue","RepairMoreItemResist","ShowTeamPooledLevels","TrackConsumableCharges","FitUpgradePanel","GrantConsumablesToLateJoiners"};
    /// <summary>
    /// Holds the last time, in unscaled seconds, that each actor number asked the host for config;
    /// it is used only to throttle ReceiveRequest.
    /// </summary>
    private static readonly Dictionary<int,float> Requests=new Dictionary<int,float>();
    private static object _room;
    private static int _host;
    private static bool _remoteSession;
    private static bool _sessionKnown;
    private static bool _warned;
    private static bool[] _flags;
    private static float _interval;
    private static float _nextTick;
    private static float _heartbeat;
    private static float _joined;
    private static string _lastSignature;
    private static Dictionary<string,Rule> _rules;

    /// <summary>
    /// Host-side settings for one upgrade key, rebuilt by Receive from the payload's parallel
    /// arrays.
    /// </summary>
    internal sealed class Rule {
      internal UpgradeHandling Handling;
      internal bool Allow;
      internal bool Charges;
      internal int Cap;
      internal int ShareCap;
    }

    /// <summary>
    /// Compares the room object, master actor number and remote role with the cached ones. On the
    /// first call or any difference it drops received rules and flags, restarts the timers from now
    /// and clears host-side sync state. Outside a room the three values become null, 0 and false.
    /// </summary>
    private static void Session() {
      object room=PhotonNetwork.InRoom?PhotonNetwork.CurrentRoom:null;
      int host=PhotonNetwork.InRoom&&PhotonNetwork.MasterClient!=null?PhotonNetwork.MasterClient.ActorNumber:0;
      bool remote=PhotonNetwork.InRoom&&!PhotonNetwork.IsMasterClient;
      if(_sessionKnown&&room==_room&&host==_host&&remote==_remoteSession)return;
      _sessionKnown=true;_room=room;_host=host;_remoteSession=remote;_flags=null;_rules=null;
      _lastSignature=null;_warned=false;_nextTick=_heartbeat=0f;_joined=Time.unscaledTime;
      Requests.Clear();HighestSync.ResetHostState();
    }

    internal static bool Remote{get{Session();return _remoteSession;}}
    internal static bool Ready{get{Session();return !_remoteSession||_rules!=null;}}

    /// <summary>
    /// A remote client ignores the local value, and the answer is false before the host's flags
    /// arrive or for a name not in Names.
    /// </summary>
    internal static bool Bool(string name,bool local) {
      if(!Remote)return local;
      int index=Array.IndexOf(Names,name);
      return _flags!=null&&index>=0&&_flags[index];
    }

    /// <summary>
    /// A remote client uses 2 seconds until rules arrive, then the host's interval, which Receive
    /// has already limited to 1..30.
    /// </summary>
    internal static float Interval(float local) {
      return Remote?(_rules==null?2f:_interval):SafeInterval(local);
    }

    /// <summary>
    /// Clamps to 1..30 seconds and maps NaN or infinity to 2; for example, 0.5 gives 1 and 45 gives
    /// 30.
    /// </summary>
    private static float SafeInterval(float value) {
      return float.IsNaN(value)||float.IsInfinity(value)?2f:Math.Max(1f,Math.Min(30f,value));
    }
    internal static bool TryRule(string key,out Rule rule) {
      rule=null;return Remote&&_rules!=null&&_rules.TryGetValue(key,out rule);
    }

    /// <summary>
    /// The ordinal sort and the 512 cap give host and clients the same key order and a size Receive
    /// accepts. The slots are format 1, release text, flags in Names order and interval, then keys
    /// plus five arrays aligned with them: handling, sharing allowed, max level floored at 0,
    /// charge ownership and share cap.
    /// </summary>
    internal static object[] Capture() {
      UpgradeInfo[] catalog=Catalog.All.OrderBy(u=>u.Key,StringComparer.Ordinal).Take(512).ToArray();
      return new object[]{1,"1.0.1",new[]{Plugin.EnableSharing.Value,Plugin.ShareModded.Value,
        Plugin.CapAtModMaxLevel.Value,Plugin.ReconcileHighest.Value,Plugin.SyncTeamContributions.Value,
        Plugin.RepairSlrTeamIdentity.Value,Plugin.RepairMoreItemValue.Value,Plugin.RepairMoreItemResist.Value,
        Plugin.ShowTeamPooledLevels.Value,Plugin.TrackConsumableCharges.Value,Plugin.FitUpgradePanel.Value,
        Plugin.GrantConsumablesToLateJoiners.Value},
        SafeInterval(Plugin.ReconcileSeconds.Value),catalog.Select(u=>u.Key).ToArray(),
        catalog.Select(u=>(int)UpgradeOptions.Effective(u)).ToArray(),
        catalog.Select(UpgradeOptions.SharingAllowed).ToArray(),catalog.Select(u=>Math.Max(0,u.MaxLevel())).ToArray(),
        catalog.Select(u=>ChargeLedger.OwnsCandidate(u.Key)).ToArray(),
        catalog.Select(UpgradeOptions.ShareCap).ToArray()};
    }

    /// <summary>
    /// Accepts only a payload from the current master while this client is remote. Any malformed
    /// field or entry rejects the whole payload and keeps the previous rules; the return value
    /// tells whether the rules were applied.
    /// </summary>
    internal static bool Receive(int sender,object raw) {
      Session();
      if(!_remoteSession||_host==0||sender!=_host)return false;
      object[] data=raw as object[];if(data==null||data.Length!=10||!(data[0] is int)||(int)data[0]!=1)return false;
      string release=data[1] as string;if(release==null||release.Length>32)return false;
      bool[] flags=data[2] as bool[];if(flags==null||flags.Length!=Names.Length)return false;
      if(!(data[3] is float))return false;float interval=(float)data[3];
      if(float.IsNaN(interval)||float.IsInfinity(interval)||interval<1f||interval>30f)return false;
      string[] keys=data[4] as string[];int[] handling=data[5] as int[];bool[] allow=data[6] as bool[];
      int[] cap=data[7] as int[];bool[] charges=data[8] as bool[];
      int[] shareCap=data[9] as int[];
      if(keys==null||handling==null||allow==null||cap==null||charges==null||shareCap==null||charges.Length!=keys.Length||keys.Length>512||handling.Length!=keys.Length||allow.Length!=keys.Length||
        cap.Length!=keys.Length||shareCap.Length!=keys.Length)return false;
      var next=new Dictionary<string,Rule>(StringComparer.Ordinal);
      for(int i=0;i<keys.Length;i++) {
        string key=keys[i];
        // Each key must start with playerUpgrade plus at least one more character, be unique, and
        // carry an in-range handling and non-negative caps.
        if(key==null||key.Length>128||key.Length<="playerUpgrade".Length||!key.StartsWith("playerUpgrade",StringComparison.Ordinal)||next.ContainsKey(key)||
          handling[i]<(int)UpgradeHandling.Default||handling[i]>(int)UpgradeHandling.Consumable||cap[i]<0||shareCap[i]<0)return false;
        var rule=new Rule();UpgradeHandling requested=(UpgradeHandling)handling[i];
        // A key the local SyncPolicy treats as consumable stays consumable whatever the host sent.
        rule.Handling=SyncPolicy.Consumable(key)?UpgradeHandling.Consumable:requested;
        rule.Allow=allow[i];rule.Cap=cap[i];rule.ShareCap=shareCap[i];
        // Charge tracking needs the host's charge flag, sharing allowed, the host's own Consumable
        // request rather than the forced one, and the TrackConsumableCharges flag.
        rule.Charges=charges[i]&&allow[i]&&requested==UpgradeHandling.Consumable&&flags[Array.IndexOf(Names,"TrackConsumableCharges")];
        next.Add(key,rule);
      }
      bool first=_rules==null;
      // Any difference in interval, flags, rule count or any rule field counts as a change, and
      // the first payload always does.
      bool changed=first||_interval!=interval||!_flags.SequenceEqual(flags)||_rules.Count!=next.Count ||
        next.Any(kv=>!_rules.TryGetValue(kv.Key,out Rule old)||old.Handling!=kv.Value.Handling||old.Allow!=kv.Value.Allow||old.Cap!=kv.Value.Cap||old.ShareCap!=kv.Value.ShareCap||old.Charges!=kv.Value.Charges);
      if(changed) { HighestSync.ResetHostState(); TeamUpgradeDisplay.InvalidatePolicy(); }
      // Storing and the sync requests happen even when nothing changed, so each repeated payload
      // also prompts fresh syncing.
      _flags=(bool[])flags.Clone();_interval=interval;_rules=next;HighestSync.Request();TeamContributionSync.Request();
      if(first)Plugin.Log.LogInfo("Using current host's upgrade compatibility settings ("+release+"); local saved settings are retained.");
      return true;
    }

    /// <summary>
    /// Works on the master client only; the sender must be a player in the room, and repeats from
    /// one sender within 2 seconds are dropped.
    /// </summary>
    internal static void ReceiveRequest(int sender) {
      Session();
      if(!PhotonNetwork.InRoom||!PhotonNetwork.IsMasterClient||!PhotonNetwork.PlayerList.Any(p=>p.ActorNumber==sender))return;
      float last;
      if(Requests.TryGetValue(sender,out last)&&Time.unscaledTime-last<2f)return;
      // The throttle table is wiped whole at 32 entries rather than pruned, which lets those
      // senders through again at once.
      if(Requests.Count>=32)Requests.Clear();
      Requests[sender]=Time.unscaledTime;
      Catalog.RefreshForDisplay();
      // Sends config and charges only to the requester and asks the other sync components to send
      // again.
      Net.SendConfig("config",Capture(),new[]{sender});HighestSync.RequestSnapshot();TeamContributionSync.Request();
      TeamUpgradeDisplay.Request();
      ChargeLedger.Send(new[]{sender});
    }

    /// <summary>
    /// Runs its work at most once per second and does nothing without a room or a known master.
    /// </summary>
    private void Update() {
      Session();
      if(Time.unscaledTime<_nextTick)return;
      _nextTick=Time.unscaledTime+1f;
      if(!PhotonNetwork.InRoom||_host==0)return;
      if(_remoteSession) {
        // Until rules arrive, a remote client asks the host every 5 seconds and warns once after
        // 10 seconds in the session. _heartbeat serves here as the request timer, and Session
        // resets it on role changes.
        if(_rules==null&&Time.unscaledTime>=_heartbeat) { _heartbeat=Time.unscaledTime+5f;Net.SendConfig("configrequest",1,new[]{_host}); }
        if(_rules==null&&!_warned&&Time.unscaledTime-_joined>=10f) {
          _warned=true;Plugin.Log.LogWarning("Waiting for host upgrade settings. Install the same standalone sharing mod on the host and clients.");
        }
        return;
      }
      Catalog.RefreshForDisplay();
      object[] data=Capture();
      // The signature covers every slot except format and release, so the host resends when any
      // setting or catalog entry changes and otherwise every 5 seconds.
      string signature=string.Join(",",(bool[])data[2])+";"+((float)data[3]).ToString("R",System.Globalization.CultureInfo.InvariantCulture)+";"+
        string.Join("\n",((string[])data[4]).Select((key,i)=>key+":"+((int[])data[5])[i]+":"+((bool[])data[6])[i]+":"+((int[])data[7])[i]+":"+((bool[])data[8])[i]+":"+((int[])data[9])[i]));
      if(_lastSignature==signature&&Time.unscaledTime<_heartbeat)return;
      _lastSignature=signature;_heartbeat=Time.unscaledTime+5f;
      Net.SendConfig("config",data,null);
    }
  }

  internal static class MoreInterop {
    /// <summary>
    /// UpgradeId values for which NativeOwner reports MoreUpgrades' own assembly.
    /// </summary>
    private static readonly HashSet<string> NativeIds=new HashSet<string>(StringComparer.Ordinal)
      {"Sprint Usage","Valuable Count","Map Enemy Tracker","Map Player Tracker","Map Cosmetics Tracker",
       "Item Resist","Item Value","Extra Life","Autoscan","Map Zoom"};
    private static FieldInfo _items,_playerUpgrade,_entries,_id;
    private static object _plugin;
    /// <summary>
    /// Stops at the first MoreUpgrades item whose playerUpgrade is this object. It returns the
    /// MoreUpgrades assembly only when the UpgradeId is in NativeIds and equals the item's
    /// upgradeBase name; no match, or Apply not having found the fields, yields null.
    /// </summary>
    internal static Assembly NativeOwner(object registered) {
      if(_plugin==null||registered==null||_playerUpgrade==null||!(_items?.GetValue(_plugin) is System.Collections.IEnumerable items))return null;
      foreach(object item in items) {
        if(_playerUpgrade.GetValue(item)!=registered)continue;
        string registeredId=registered.GetType().GetField("UpgradeId")?.GetValue(registered) as string;
        object metadata=item.GetType().GetField("upgradeBase")?.GetValue(item);
        string nativeId=metadata?.GetType().GetField("name")?.GetValue(metadata) as string;
        return NativeIds.Contains(registeredId??"")&&registeredId==nativeId?_plugin.GetType().Assembly:null;
      }
      return null;
    }

    /// <summary>
    /// The "Max Level" entry of the MoreUpgrades item holding this upgrade, 0 without one.
    /// </summary>
    internal static int MaxLevel(object registered) {
      // Returns 0 until Apply has found all the reflected fields.
      if(_plugin==null||registered==null||_playerUpgrade==null||_entries==null||!(_items?.GetValue(_plugin) is System.Collections.IEnumerable items))return 0;
      foreach(object item in items)
        if(_playerUpgrade.GetValue(item)==registered)
          return (_entries.GetValue(item) as System.Collections.IDictionary)?["Max Level"] is ConfigEntry<int> max?Math.Max(0,max.Value):0;
      return 0;
    }

    internal static string UpgradeKey(object upgrade) {
      if(upgrade==null)return null;
      // The field is looked up once, on the type of the first upgrade passed, and reused
      // afterwards; a missing UpgradeId gives a null key.
      if(_id==null)_id=AccessTools.Field(upgrade.GetType(),"UpgradeId");
      string id=_id?.GetValue(upgrade) as string;return id==null?null:"playerUpgrade"+id;
    }

    /// <summary>
    /// Does nothing unless MoreUpgrades is loaded and all three reflected fields exist. A failure
    /// while patching either method, including ConfigTranspiler's count check, is only logged, and
    /// a FixedUpdate patch already applied stays in place.
    /// </summary>
    internal static void Apply(Harmony harmony) {
      PluginInfo info;
      if(!Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades",out info)||info.Instance==null)return;
      _plugin=info.Instance;
      Assembly owner=_plugin.GetType().Assembly;
      Type itemType=owner.GetType("MoreUpgrades.Classes.UpgradeItem");
      _items=AccessTools.Field(_plugin.GetType(),"upgradeItems");
      _playerUpgrade=itemType==null?null:AccessTools.Field(itemType,"playerUpgrade");
      _entries=itemType==null?null:AccessTools.Field(itemType,"configEntries");
      if(_items==null||_playerUpgrade==null||_entries==null)return;
      try {
        MethodInfo fixedUpdate=AccessTools.Method(owner.GetType("MoreUpgrades.Classes.MoreUpgradesManager"),"FixedUpdate");
        MethodInfo upgrade=AccessTools.Method(owner.GetType("MoreUpgrades.REPOLibPatches.REPOLibItemUpgradePatch"),"Upgrade");
        if(fixedUpdate==null||upgrade==null)throw new MissingMethodException("MoreUpgrades sharing methods");
        harmony.Patch(fixedUpdate,transpiler:new HarmonyMethod(typeof(MoreInterop),nameof(ConfigTranspiler)));
        harmony.Patch(upgrade,transpiler:new HarmonyMethod(typeof(MoreInterop),nameof(ConfigTranspiler)));
      } catch(Exception ex) {
        Plugin.Log.LogWarning("MoreUpgrades ownership hooks unavailable: "+ex.GetBaseException().Message);
      }
    }

    private static IEnumerable<CodeInstruction> ConfigTranspiler(IEnumerable<CodeInstruction> instructions) {
      var code=instructions.ToList();int count=0;
      // Starts at 1 so the previous instruction can be checked for the ldstr that supplies the
      // setting name.
      for(int i=1;i<code.Count;i++) {
        MethodInfo method=code[i].operand as MethodInfo;
        if(method==null||method.Name!="GetConfig"||!method.IsGenericMethod||method.GetGenericArguments()[0]!=typeof(bool)||
          code[i-1].opcode!=OpCodes.Ldstr)continue;
        string entry=code[i-1].operand as string;
        if(entry!="Sync Host Upgrades"&&entry!="Allow Team Upgrades")continue;
        // Turns the GetConfig<bool> call into a static call to ConfigBool, whose two parameters
        // take the item and the name string that were on the stack.
        code[i].opcode=OpCodes.Call;code[i].operand=AccessTools.Method(typeof(MoreInterop),nameof(ConfigBool));count++;
      }
      // Each method needs exactly one rewritten call; zero or several abort that method's patch.
      if(count!=1)throw new InvalidOperationException("Expected one MoreUpgrades sharing setting call, found "+count);
      return code;
    }

    /// <summary>
    /// Stands in for the MoreUpgrades setting. The setting must be on, and even then this returns
    /// false, turning MoreUpgrades' own sharing off, for keys this mod's components handle.
    /// </summary>
    private static bool ConfigBool(object item,string name) {
      System.Collections.IDictionary entries=_entries.GetValue(item) as System.Collections.IDictionary;
      if(!(entries?[name] is ConfigEntry<bool> entry&&entry.Value))return false;
      // MoreUpgrades sharing stays off while a remote client waits for host rules.
      if(HostRules.Remote&&!HostRules.Ready)return false;
      string key=UpgradeKey(_playerUpgrade.GetValue(item));
      // Without a key, the setting's own value is used.
      if(key==null)return true;
      // Keys owned by ChargeLedger, excluded from host sync, pooled under an enabled policy, or
      // owned by HighestSync are left to those components.
      if(ChargeLedger.Owns(key))return false;
      if(name=="Sync Host Upgrades"&&UpgradeOptions.Excluded(key))return false;
      UpgradeInfo info;
      if(Catalog.TryGet(key,out info)&&UpgradeOptions.Enabled(info)&&info.Pooled)return false;
      return !HighestSync.HostOwns(key);
    }
  }
}
