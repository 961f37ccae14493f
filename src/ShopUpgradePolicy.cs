using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SharedUpgradesFix;

// Shop limits without Unity, BepInEx, REPO or Harmony references.
internal static class ShopUpgradePolicy
{
    internal const int SearchLimit = 1000;
    /// <summary>
    /// Entries are already normalized, and lookups normalize the id before comparing.
    /// </summary>
    private static readonly HashSet<string> OneAndDone = new(StringComparer.Ordinal)
    {
        "mapplayercount", "mapplayertracker", "mapenemytracker", "mapcosmeticstracker", "valuablecount"
    };

    internal static bool IsOneAndDone(string id) => OneAndDone.Contains(SyncPolicy.Normalize(id));

    // Zero means no key limit. A one-and-done request wins; otherwise the tightest limit wins.
    internal static int Enough(bool oneAndDone, params int[] limits)
    {
        // Example: Enough(false, 0, 10, 5) gives 5, and one-and-done gives 1 whatever the limits.
        if (oneAndDone) return 1;
        var tightest = 0;
        foreach (var limit in limits ?? new int[0])
            if (limit > 0 && (tightest == 0 || limit < tightest)) tightest = limit;
        return tightest;
    }

    // Copies left until the lowest connected player has enough. Missing data means no cap.
    internal static int Room(int enough, IEnumerable<int> levels)
    {
        // The lowest level, with negatives counted as 0. Example: Room(5, [3, 1]) gives 4. No
        // levels give 5, and the result never drops below 0.
        var lowest = int.MaxValue;
        foreach (var level in levels) lowest = Math.Min(lowest, Math.Max(0, level));
        return lowest == int.MaxValue ? enough : Math.Max(0, enough - lowest);
    }

    // First level whose chance reaches 100%, searching up to SearchLimit; zero if none.
    internal static int FullChanceAt(float perLevel)
    {
        // Zero, negative, NaN and infinite rates give 0. Example: 0.25 per level gives 4.
        if (!(perLevel > 0f) || float.IsInfinity(perLevel)) return 0;
        for (var level = 1; level <= SearchLimit; level++)
            if (perLevel * level >= 1f) return level;
        return 0;
    }

    internal static bool NameMatches(string entry, string id, string key)
    {
        if (string.IsNullOrWhiteSpace(entry)) return false;
        var wanted = entry.Trim();
        // Only the text after the last ':' is compared, so "Mod:Map Zoom" matches as "mapzoom".
        var separator = wanted.LastIndexOf(':');
        var normalized = SyncPolicy.Normalize(separator < 0 ? wanted : wanted.Substring(separator + 1));
        return normalized.Length > 0 && (normalized == SyncPolicy.Normalize(id) || normalized == SyncPolicy.Normalize(key));
    }

    // Ordinary config entries; malformed entries are ignored without throwing into the game.
    internal static int ListedLevel(string list, Func<string, bool> matches)
    {
        if (string.IsNullOrWhiteSpace(list) || matches == null) return 0;
        // The first matching entry wins, even if a later one lists another level.
        foreach (var raw in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the last '='. Example: "Panic Response=10" gives 10. Entries with no name,
            // no integer, or a level of 0 or less are skipped.
            var split = raw.LastIndexOf('=');
            if (split <= 0 || !int.TryParse(raw.Substring(split + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var level) || level <= 0) continue;
            var name = raw.Substring(0, split).Trim();
            if (name.Length > 0 && matches(name)) return level;
        }
        return 0;
    }
}
