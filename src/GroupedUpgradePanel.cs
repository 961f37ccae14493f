using System;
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
    private static readonly ConditionalWeakTable<StatsUI, Native> Natives = new();
    private static bool _warned;

    /// <summary>
    /// Where the game landed the list and at what size, restored when fitting is off.
    /// </summary>
    private sealed class Native
    {
        internal Vector2 Position;
        internal float FontSize;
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
                lines = PanelLayout.Group(pooled, lines.Except(pooled));
            }
            var fit = HostRules.Ready && HostRules.Bool("FitUpgradePanel", Plugin.FitUpgradePanel.Value);
            var (columns, size) = fit ? PanelLayout.Fit(lines.Count, native.FontSize, __instance.freeHeight) : (1, native.FontSize);
            var first = columns == 1 ? lines.Count : (lines.Count + 1) / 2;
            var position = fit ? new Vector2(native.Position.x, -__instance.staminaBottom) : native.Position;
            text.text = string.Join("\n", lines.Take(first));
            text.fontSize = size;
            text.rectTransform.anchoredPosition = position;
            if (columns > 1 && native.Second == null) native.Second = __instance.gameObject.AddComponent<TextMeshProUGUI>();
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
}
