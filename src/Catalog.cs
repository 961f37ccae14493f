using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SharedUpgradesFix;

internal enum UpgradeHandling
{
    Automatic,
    SharedPermanent,
    TeamPooled,
    Consumable,
    Default = Automatic
}

/// <summary>
/// The only choice a consumable's Handling entry shows.
/// </summary>
internal enum ConsumableHandling { Consumable }

internal enum UpgradeKind { Vanilla, RepoLib }

internal sealed class UpgradeInfo
{
    internal string Id = "", DisplayName = "", Source = "";
    /// <summary>
    /// The content mod's assembly, or null for the game's own upgrades and unknown owners.
    /// </summary>
    internal Assembly Owner;
    internal UpgradeKind Kind;
    /// <summary>
    /// Set when a team effect is detected; the sentence UpgradeOptions puts in the description.
    /// </summary>
    internal string TeamEffect;
    /// <summary>
    /// REPOLib's PlayerUpgrade, and the content mod's effect object read for pooled totals.
    /// </summary>
    internal object Registered, Target;

    internal string Key => "playerUpgrade" + Id;
    internal bool Pooled => UpgradeOptions.Pooled(this);

    /// <summary>
    /// The content mod's maximum level. 0 means no maximum.
    /// </summary>
    internal int MaxLevel() => Kind == UpgradeKind.RepoLib ? MoreInterop.MaxLevel(Registered) : 0;
}

/// <summary>
/// Every upgrade the plugin knows, keyed by its stats key.
/// </summary>
internal static class Catalog
{
    private static readonly Dictionary<string, UpgradeInfo> Known = new(StringComparer.Ordinal);
    private static Assembly _repoLib;

    internal static IEnumerable<UpgradeInfo> All => Known.Values;

    internal static bool TryGet(string key, out UpgradeInfo info)
    {
        info = null;
        return key != null && Known.TryGetValue(key, out info);
    }

    internal static void RegisterNative(string key)
    {
        var id = key.Substring("playerUpgrade".Length);
        // "MapPlayerCount" shows as "Map Player Count".
        var name = string.Concat(id.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
        Known[key] = new UpgradeInfo { Id = id, DisplayName = name, Kind = UpgradeKind.Vanilla, Source = "Vanilla" };
    }

    internal static void InitRepoLib(Assembly repoLib) => _repoLib = repoLib;

    /// <summary>
    /// Adds the upgrades registered with REPOLib since the last call.
    /// </summary>
    internal static void RefreshForDisplay()
    {
        if (_repoLib?.GetType("REPOLib.Modules.Upgrades")?.GetProperty("PlayerUpgrades")?.GetValue(null) is not IEnumerable upgrades) return;
        foreach (var upgrade in upgrades)
        {
            var key = MoreInterop.UpgradeKey(upgrade);
            if (!ChargeLedgerModel.ValidKey(key) || Known.ContainsKey(key)) continue;
            var owner = MoreInterop.NativeOwner(upgrade);
            var id = key.Substring("playerUpgrade".Length);
            Known[key] = new UpgradeInfo
            {
                Id = id, DisplayName = id, Kind = UpgradeKind.RepoLib, Registered = upgrade, Owner = owner,
                Source = owner?.GetName().Name ?? "REPOLib"
            };
            TeamEffectCompat.Describe(Known[key]);
        }
    }

    /// <summary>
    /// An upgrade item is named "Item Upgrade " and its upgrade's name.
    /// </summary>
    internal static UpgradeInfo ForItem(Item item) =>
        All.FirstOrDefault(info => SyncPolicy.Normalize(item.name) == "itemupgrade" + SyncPolicy.Normalize(info.Id));

    /// <summary>
    /// Names separated by ',' or ';'.
    /// </summary>
    internal static bool MatchesAny(string list, UpgradeInfo info) =>
        (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Any(name => MatchesName(name, info));

    internal static bool MatchesName(string name, UpgradeInfo info) =>
        ShopUpgradePolicy.NameMatches(name, info.Id, info.Key) || ShopUpgradePolicy.NameMatches(name, info.DisplayName, info.Key);

    internal static bool AutomaticPooled(UpgradeInfo info) => info.TeamEffect != null;
}
