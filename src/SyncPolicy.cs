/*
 * Holds the string and number rules used for sharing. These rules decide which upgrade keys are
 * consumables or excluded, what level to raise players to and how much to add. Keys may carry a
 * "playerUpgrade" prefix, which the checks remove before comparing.
 */
using System;
using System.Linq;

namespace SharedUpgradesFix;

// Package-neutral policy. Intentionally contains no Unity, BepInEx, REPO or Harmony references.
internal static class SyncPolicy
{
    /// <summary>
    /// Consumables are always excluded. Other entries match either the full key or the id without
    /// its prefix, ignoring case. Example: "playerUpgradeHealth" with the list "speed, health" is
    /// excluded.
    /// </summary>
    public static bool Excluded(string key, string exclusions)
    {
        var id = key != null && key.StartsWith("playerUpgrade", StringComparison.Ordinal)
            ? key.Substring("playerUpgrade".Length) : key;
        if (Consumable(key)) return true;
        return (exclusions ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(s => string.Equals(s.Trim(), id, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only two ids count as consumables, and the comparison ignores case, spaces and punctuation.
    /// </summary>
    public static bool Consumable(string key)
    {
        var id = Normalize(key != null && key.StartsWith("playerUpgrade", StringComparison.Ordinal)
            ? key.Substring("playerUpgrade".Length) : key);
        return id == "extralife" || id == "secondchance";
    }

    /// <summary>The highest level, which a positive cap cannot exceed.</summary>
    public static int Target(System.Collections.Generic.IEnumerable<int> levels, int cap)
    {
        // Gives 0 when there are no levels. Example: levels [2, 7] with cap 5 give 5, and with cap
        // 0 they give 7.
        var high = 0;
        foreach (var level in levels) if (level > high) high = level;
        return cap <= 0 ? high : Math.Min(high, cap);
    }

    public static int Delta(int current, int target)
    {
        // A negative current level counts as 0. Example: current -2 with target 3 gives 3, and
        // current 4 with target 3 gives 0.
        if (target <= current) return 0;
        return target - Math.Max(0, current);
    }

    /// <summary>One level more, which a positive cap cannot exceed.</summary>
    internal static int Increment(int current, int cap)
        => (int)Math.Min(cap > 0 ? cap : int.MaxValue, Math.Max(0, current) + 1L);

    /// <summary>
    /// Keeps letters and digits in lower case, so "Map Zoom" and "map_zoom" both become "mapzoom".
    /// </summary>
    public static string Normalize(string value)
        => new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
