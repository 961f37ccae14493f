/*
 * Builds the numbers the upgrade panel shows for team-pooled upgrades. Total sums connected
 * players' contributions, PlayerLevels picks one player's values out of the stats table,
 * DisplayCopy overlays pooled totals onto a personal copy, and Equal tells whether a rebuilt
 * dictionary actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharedUpgradesFix;

// Shared contribution ownership, without REPO, network code or Unity references.
internal static class PooledDisplayPolicy
{
    internal static int Total(Dictionary<string, int> levels, IEnumerable<string> connectedIds)
    {
        // Sums in a long and clamps to int.MaxValue, so it never overflows. Empty ids, repeated
        // ids and non-positive levels are skipped. Example: levels {a:2, b:3} with ids [a, a, b,
        // c] gives 5.
        if (levels == null || connectedIds == null) return 0;
        long total = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in connectedIds)
        {
            if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
            if (levels.TryGetValue(id, out var level) && level > 0)
                total = Math.Min(int.MaxValue, total + level);
        }
        return (int)total;
    }

    internal static Dictionary<string, int> PlayerLevels(IDictionary<string, Dictionary<string, int>> stats, string id)
    {
        // Only stats whose key starts with "playerUpgrade" and that hold an entry for this id are
        // copied, so upgrades the player has no record for are left out rather than set to 0.
        var result = new Dictionary<string, int>();
        foreach (var pair in stats)
            if (pair.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) && pair.Value.TryGetValue(id, out var level))
                result[pair.Key] = level;
        return result;
    }

    // The native panel follows the final dictionary, so a zero base cannot mask the pooled total.
    internal static Dictionary<string, int> DisplayCopy(Dictionary<string, int> personal, Dictionary<string, int> team)
    {
        // Team values replace personal ones key by key, with negatives shown as 0. The input
        // dictionaries are never modified.
        var displayed = personal == null ? new Dictionary<string, int>() : new Dictionary<string, int>(personal);
        foreach (var pair in team) displayed[pair.Key] = Math.Max(0, pair.Value);
        return displayed;
    }

    internal static bool Equal(Dictionary<string, int> left, Dictionary<string, int> right)
    {
        // A count check followed by a key-by-key value match means the same keys with the same
        // values, in any order.
        if (left.Count != right.Count) return false;
        foreach (var pair in left)
            if (!right.TryGetValue(pair.Key, out var other) || other != pair.Value) return false;
        return true;
    }
}
