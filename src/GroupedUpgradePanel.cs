using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SharedUpgradesFix;

/// <summary>
/// Groups the upgrade panel's lines under External Map and Personal, and fits the list below
/// stamina. Runs after the game's fetch and TeamUpgradeDisplay's choice of lines, so each re-fetch
/// lays the panel out again.
/// </summary>
internal static class GroupedUpgradePanel
{
    private const float ColumnWidth = 240f;
    /// <summary>
    /// A line is this many font sizes tall.
    /// </summary>
    private const float LineHeight = 1.2f;
    private static readonly ConditionalWeakTable<StatsUI, Native> Natives = new();
    private static bool _warned;

    /// <summary>
    /// Where the game landed the list and at what size, restored when fitting is turned off.
    /// </summary>
    private sealed class Native
    {
        internal Vector2 Position;
        internal float FontSize;
        internal bool Fitted;
        internal TextMeshProUGUI Second;
    }

    internal static void Apply(Harmony harmony)
    {
        try
        {
            var fetch = AccessTools.DeclaredMethod(typeof(StatsUI), "Fetch", Type.EmptyTypes) ??
                        throw new MissingMethodException("StatsUI.Fetch");
            harmony.Patch(fetch, postfix: new HarmonyMethod(typeof(GroupedUpgradePanel), nameof(Arrange)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Upgrade panel layout unavailable: " + e.GetBaseException().Message); }
    }

    private static void Arrange(StatsUI __instance)
    {
        try
        {
            var text = __instance.upgradesText;
            if (!Natives.TryGetValue(__instance, out var native))
                Natives.Add(__instance, native = new Native { Position = text.rectTransform.anchoredPosition, FontSize = text.fontSize });
            var lines = text.text.Split('\n').Where(line => line.Length > 0).ToList();
            if (HostRules.Ready && HostRules.Bool("ShowTeamPooledLevels", Plugin.ShowTeamPooledLevels.Value))
            {
                // A line is "Name: level"; it is pooled when its upgrade is.
                var names = Catalog.All.Where(info => info.Pooled).Select(info => __instance.GetUpgradeDisplayName(info.Key) + ":").ToArray();
                var pooled = lines.Where(line => names.Any(line.StartsWith)).ToList();
                lines = Group(pooled, lines.Except(pooled));
            }
            var fit = HostRules.Ready && HostRules.Bool("FitUpgradePanel", Plugin.FitUpgradePanel.Value);
            var (columns, size) = fit ? Fit(lines.Count, native.FontSize, __instance.freeHeight) : (1, native.FontSize);
            var first = columns == 1 ? lines.Count : (lines.Count + 1) / 2;
            var position = fit ? new Vector2(native.Position.x, -__instance.staminaBottom) : native.Position;
            text.text = string.Join("\n", lines.Take(first));
            // With fitting off, only a size and position this plugin wrote go back to the game's own.
            if (fit || native.Fitted)
            {
                text.fontSize = size;
                text.rectTransform.anchoredPosition = position;
                native.Fitted = fit;
            }
            if (columns > 1 && native.Second == null) native.Second = UnityEngine.Object.Instantiate(text, text.transform.parent);
            if (native.Second == null) return;
            native.Second.text = string.Join("\n", lines.Skip(first));
            native.Second.fontSize = size;
            native.Second.rectTransform.anchoredPosition = new Vector2(position.x + ColumnWidth, position.y);
        }
        catch (Exception e)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Upgrade panel layout skipped: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// One column while the lines fit the free height at the original size, two while two columns
    /// do, and otherwise two at the largest size that fits. Example with size 20 and height 200
    /// (8 rows): 8 lines give one column, 15 give two, 21 give two at size 200 / (11 * 1.2).
    /// </summary>
    private static (int Columns, float FontSize) Fit(int lines, float fontSize, float freeHeight)
    {
        if (lines <= 0 || !(fontSize > 0f) || !(freeHeight > 0f)) return (1, fontSize);
        var rows = (int)(freeHeight / (fontSize * LineHeight));
        if (lines <= rows) return (1, fontSize);
        var perColumn = (lines + 1) / 2;
        return (2, perColumn <= rows ? fontSize : freeHeight / (perColumn * LineHeight));
    }

    /// <summary>
    /// The pooled lines under "External Map" and the others under "Personal", indented. A heading
    /// appears only over entries.
    /// </summary>
    private static List<string> Group(IEnumerable<string> pooled, IEnumerable<string> personal)
    {
        var grouped = new List<string>();
        foreach (var (heading, lines) in new[] { ("External Map", pooled.ToList()), ("Personal", personal.ToList()) })
            if (lines.Count > 0)
            {
                grouped.Add(heading);
                grouped.AddRange(lines.Select(line => "  " + line));
            }
        return grouped;
    }
}
