/*
 * Limits the shop and upgrade stand to upgrades someone connected can still use, for the host
 * only. A Harmony prefix on both game methods lowers item purchase limits in place, and a
 * finalizer restores the saved originals when the method exits, even when it throws. A depth
 * counter keeps nested patched calls from changing limits twice or restoring them early: only the
 * outermost call changes and restores. Limits come from ShopUpgradePolicy and are checked against
 * connected players' stored levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SharedUpgradesFix;

// Owns one mutation per shop scan/stand roll.
internal static class ShopUpgradeFilter
{
    /// <summary>
    /// Reflected from the stats manager. Maps each upgrade key to a dictionary of per-player
    /// levels.
    /// </summary>
    private static FieldInfo _levels = null!;
    private static int _depth;
    /// <summary>
    /// Holds an item's original limits so Undo can put them back exactly.
    /// </summary>
    private sealed class Saved
    {
        internal Item Item;
        internal bool MaxPurchase;
        internal int MaxPurchaseAmount;
        internal int MaxAmountInShop;
    }
    /// <summary>
    /// Shared between Before and Undo. It is filled only while the outermost patched call is
    /// running.
    /// </summary>
    private static readonly List<Saved> Changed = new();

    internal static void Apply(Harmony harmony)
    {
        var scan = AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager");
        var stand = AccessTools.Method(typeof(UpgradeStand), "GetWeightedUpgradeExcluding");
        _levels = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        // If any of the three lookups fails, nothing is patched and the game's shop keeps its
        // normal behavior.
        if (scan == null || stand == null || _levels == null)
        {
            Plugin.Log.LogWarning("Shop upgrade filter off: the game's shop methods have changed.");
            return;
        }
        // Must run inside every sharing prefix/postfix, including separate Harmony instances.
        var prefix = new HarmonyMethod(typeof(ShopUpgradeFilter), nameof(Before)) { priority = Priority.Last };
        var finalizer = new HarmonyMethod(typeof(ShopUpgradeFilter), nameof(After)) { priority = Priority.First };
        harmony.Patch(scan, prefix: prefix, finalizer: finalizer);
        harmony.Patch(stand, prefix: prefix, finalizer: finalizer);
    }

    private static void Before(MethodBase __originalMethod)
    {
        // The counter goes up even on early returns, because After always decrements it and the
        // two calls must stay balanced.
        if (_depth++ > 0) return; // an upgrade stand can scan inside the same operation
        try
        {
            // Only the host filters stock, so clients and a disabled setting leave every item
            // untouched.
            if (!Plugin.HideFinishedUpgrades.Value || SemiFunc.IsNotMasterClient()
                || StatsManager.instance == null) return;
            var hidden = Limit();
            if (hidden.Count == 0) return;
            var line = "left out " + string.Join(", ", hidden)
                + ": nobody connected can use another copy.";
            if (__originalMethod.DeclaringType == typeof(ShopManager)) Plugin.Log.LogInfo("Shop stock " + line);
            else Plugin.Debug("Upgrade stand reroll " + line);
        }
        catch (Exception e)
        {
            // Restores anything Limit already changed before it threw, so the original method runs
            // with the game's own limits.
            Undo();
            Plugin.Log.LogWarning("Shop upgrade filter skipped: " + e.GetBaseException().Message);
        }
    }

    private static Exception After(Exception __exception)
    {
        // Undo runs only once the outermost call unwinds. The clamp keeps the counter from going
        // negative.
        _depth = Math.Max(0, _depth - 1);
        if (_depth == 0) Undo();
        // Returning the exception passes it through unchanged, so errors from other patches are
        // still raised.
        return __exception; // mod compatibility errors remain visible and unchanged
    }

    private static List<string> Limit()
    {
        // For each upgrade, "enough" is 1 for one-and-done upgrades. Otherwise it is the tightest
        // positive value among the purchase cap, the mod's maximum level, the effect ceiling and
        // the listed level. Room is enough minus the lowest connected level. Example: enough 5 and
        // levels [3, 1] give room 4. With 2 bought and 10 allowed in the shop, the shop limit
        // becomes min(10, 2 + 4) = 6.
        var hidden = new List<string>();
        var all = _levels.GetValue(StatsManager.instance) as IDictionary;
        var extra = Plugin.ExtraOneAndDone.Value;
        var listedLimits = Plugin.ShopStopsAtLevel.Value;
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.itemType != SemiFunc.itemType.item_upgrade) continue;
            var info = Catalog.ForItem(item);
            if (info == null) continue;
            var oneAndDone = ShopUpgradePolicy.IsOneAndDone(info.Id) || Catalog.MatchesAny(extra, info);
            var enough = ShopUpgradePolicy.Enough(oneAndDone, item.maxPurchase ? item.maxPurchaseAmount : 0,
                info.MaxLevel(), EffectCeiling.For(info),
                ShopUpgradePolicy.ListedLevel(listedLimits, name => Catalog.MatchesName(name, info)));
            // Zero means no limit applies, so the item is neither changed nor saved.
            if (enough <= 0) continue;
            // A missing level table gives no levels, and Room then returns enough, so only the
            // item's own limit applies.
            var level = all != null && all.Contains(info.Key) ? all[info.Key] as Dictionary<string, int> : null;
            var room = ShopUpgradePolicy.Room(enough, TeamLevels(level));
            // Originals are saved before anything changes, so Undo can restore every item, even
            // those left unchanged.
            Changed.Add(new Saved { Item = item, MaxPurchase = item.maxPurchase,
                MaxPurchaseAmount = item.maxPurchaseAmount, MaxAmountInShop = item.maxAmountInShop });
            if (room <= 0)
            {
                // Forcing a purchase cap of zero makes the game treat the upgrade as sold out,
                // which keeps it out of the stock.
                item.maxPurchase = true;
                item.maxPurchaseAmount = 0;
                hidden.Add(info.DisplayName);
            }
            else if (item.maxAmountInShop > 0)
                item.maxAmountInShop = Math.Min(item.maxAmountInShop,
                    SemiFunc.StatGetItemsPurchased(item.name) + room);
        }
        return hidden;
    }

    private static IEnumerable<int> TeamLevels(Dictionary<string, int> levels)
    {
        // A connected id with no stored level counts as 0, which keeps room at the full enough.
        // When no connected ids are found, every stored level is used instead.
        if (levels == null) return Enumerable.Empty<int>();
        var ids = ConnectedTeam.UpgradeIds(levels);
        return ids.Length == 0 ? levels.Values : ids.Select(id => levels.TryGetValue(id, out var level) ? level : 0);
    }

    /// <summary>
    /// Items that are now null are skipped. Clearing the list lets the next scan start with an
    /// empty list.
    /// </summary>
    private static void Undo()
    {
        foreach (var saved in Changed)
            if (saved.Item != null)
            {
                saved.Item.maxPurchase = saved.MaxPurchase;
                saved.Item.maxPurchaseAmount = saved.MaxPurchaseAmount;
                saved.Item.maxAmountInShop = saved.MaxAmountInShop;
            }
        Changed.Clear();
    }
}
