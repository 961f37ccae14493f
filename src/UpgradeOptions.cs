/*
 * Builds and reads the per-upgrade BepInEx settings that choose how each upgrade is shared.
 * Initialize keeps the config and reads three older keys straight from the file. Those values seed
 * the defaults when an upgrade's entries are first bound, by Register or by a query. Queries use
 * HostRules when HostRules.Remote is set and local entries otherwise. Effective returns Consumable
 * for any key that SyncPolicy calls consumable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace SharedUpgradesFix;

internal static class UpgradeOptions
{
    private static ConfigFile? _config;
    private static string _oldPooled = "", _oldIndividual = "", _oldExcluded = "";
    private static readonly Dictionary<string, Options> Entries = new();

    /// <summary>
    /// Must run first; until then Get returns null and queries fall back to defaults.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        _config = config;
        Entries.Clear();
        _oldPooled = LegacyValue(config.ConfigFilePath, "Overrides", "TreatAsTeamPooled");
        _oldIndividual = LegacyValue(config.ConfigFilePath, "Overrides", "NeverTreatAsTeamPooled");
        _oldExcluded = LegacyValue(config.ConfigFilePath, "Reconciliation", "ExcludedUpgrades");
    }

    /// <summary>
    /// Reads the raw file, so values are found even though no entry is bound for them. It skips
    /// lines starting with # or ;, tracks the current [section], and returns the trimmed text after
    /// the first '=' of the first matching key, or "" if there is none. For example,
    /// "TreatAsTeamPooled = a, b" under [Overrides] gives "a, b".
    /// </summary>
    private static string LegacyValue(string path, string wantedSection, string wantedKey)
    {
        if (!File.Exists(path)) return "";
        var section = "";
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal) ||
                line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) &&
                line.EndsWith("]", StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals >= 0 && section == wantedSection && line.Substring(0, equals).Trim() == wantedKey)
                return line.Substring(equals + 1).Trim();
        }
        return "";
    }

    /// <summary>
    /// Saving on each Bind is turned off for the batch and restored in finally, even on error. Keys
    /// that are already known are skipped.
    /// </summary>
    internal static void Register(IEnumerable<UpgradeInfo> upgrades)
    {
        if (_config is null) return;
        var save = _config.SaveOnConfigSet;
        var changed = false;
        _config.SaveOnConfigSet = false;
        try
        {
            foreach (var upgrade in upgrades)
            {
                if (Entries.ContainsKey(upgrade.Key)) continue;
                Get(upgrade);
                changed = true;
            }
        }
        finally { _config.SaveOnConfigSet = save; }
        // Save once for the batch.
        if (changed && save) _config.Save();
    }

    /// <summary>
    /// Later checks override earlier ones: the old pooled list gives TeamPooled, the old individual
    /// list gives SharedPermanent, and the old exclusions or a consumable key give Consumable. The
    /// section is the owning assembly's name, or else "Vanilla" or "Other modded upgrades".
    /// </summary>
    private static Options? Get(UpgradeInfo info)
    {
        if (Entries.TryGetValue(info.Key, out var cached)) return cached;
        if (_config is null) return null;
        var consumable = SyncPolicy.Consumable(info.Key);
        var defaultHandling = UpgradeHandling.Automatic;
        if (Catalog.MatchesAny(_oldPooled, info)) defaultHandling = UpgradeHandling.TeamPooled;
        if (Catalog.MatchesAny(_oldIndividual, info)) defaultHandling = UpgradeHandling.SharedPermanent;
        if (SyncPolicy.Excluded(info.Key, _oldExcluded)) defaultHandling = UpgradeHandling.Consumable;
        if (consumable) defaultHandling = UpgradeHandling.Consumable;
        var section = info.Owner?.GetName().Name
                      ?? (info.Kind == UpgradeKind.Vanilla ? "Vanilla" : "Other modded upgrades");
        var prefix = Safe($"Upgrade - {section} - {info.DisplayName}");
        var name = Safe(info.Id);
        var detected = info.TeamEffect is null ? "" : $"{info.TeamEffect} Automatic uses TeamPooled. ";
        var description = consumable
            ? "Consumed life/revive charges are protected automatically. Purchases may share once; highest-level catch-up never refills spent charges."
            : detected + "Automatic follows the mod's detected behavior. " +
              "SharedPermanent matches the highest connected level; TeamPooled keeps one existing team contribution per purchase, synchronizes that contributor's level across machines and shows its team total; Consumable shares purchases but never refills a consumed charge. " +
              $"Source: {info.Source}.";
        description += " The current host controls these choices in a lobby; client values are used when hosting or playing offline.";
        var entry = new Options
        {
            Handling = consumable ? null : _config.Bind(prefix, $"{name} - Handling", defaultHandling, description),
            AllowSharing = _config.Bind(prefix, $"{name} - Allow sharing", true,
                "Allow sharing for this upgrade. " + description),
            ShareLimit = _config.Bind(prefix, $"{name} - Share limit", 0,
                new ConfigDescription("Host cap on shared permanent levels or remaining life charges. 0 uses the normal upgrade limit when enabled. Existing levels above the cap stay with their owners.",
                    new AcceptableValueRange<int>(0, int.MaxValue)))
        };
        // Consumable upgrades still get a Handling setting of type ConsumableHandling, but it is
        // not kept in Options or read back.
        if (consumable)
            _config.Bind(prefix, $"{name} - Handling", ConsumableHandling.Consumable,
                description);
        Entries[info.Key] = entry;
        return entry;
    }

    /// <summary>
    /// Keeps letters, digits, space, '_', '-' and '.', and replaces anything else with '_'. For
    /// example, "A:B" becomes "A_B", and null gives "".
    /// </summary>
    private static string Safe(string text) =>
        new((text ?? "").Select(character =>
            char.IsLetterOrDigit(character) || character is ' ' or '_' or '-' or '.'
                ? character : '_').ToArray());

    /// <summary>
    /// Priority is a consumable key first (Get still binds its entries), then host rules, where a
    /// missing rule means Consumable, then a non-Automatic local setting. Automatic becomes
    /// TeamPooled or SharedPermanent according to Catalog.AutomaticPooled.
    /// </summary>
    internal static UpgradeHandling Effective(UpgradeInfo info)
    {
        if (SyncPolicy.Consumable(info.Key)) { Get(info); return UpgradeHandling.Consumable; }
        if (HostRules.Remote)
            return HostRules.TryRule(info.Key, out var rule)
                ? rule.Handling : UpgradeHandling.Consumable;
        var entry = Get(info);
        // Handling is non-null here, because only consumable entries lack it and those returned
        // above. The entry is null only before Initialize.
        var configured = entry?.Handling!.Value ?? UpgradeHandling.Automatic;
        if (configured != UpgradeHandling.Automatic) return configured;
        return Catalog.AutomaticPooled(info)
            ? UpgradeHandling.TeamPooled : UpgradeHandling.SharedPermanent;
    }

    internal static bool Pooled(UpgradeInfo info) =>
        Effective(info) == UpgradeHandling.TeamPooled;

    /// <summary>
    /// A missing host rule means sharing is not allowed; locally the default is allowed.
    /// </summary>
    internal static bool SharingAllowed(UpgradeInfo info)
    {
        if (HostRules.Remote)
            return HostRules.TryRule(info.Key, out var rule) && rule.Allow;
        return Get(info)?.AllowSharing!.Value ?? true;
    }

    /// <summary>
    /// The global and modded switches go through HostRules.Bool, which is given the local setting.
    /// Vanilla upgrades skip the modded switch.
    /// </summary>
    internal static bool Enabled(UpgradeInfo info) =>
        HostRules.Bool("EnableSharing", Plugin.EnableSharing.Value) &&
        (info.Kind == UpgradeKind.Vanilla || HostRules.Bool("ShareModded", Plugin.ShareModded.Value)) &&
        SharingAllowed(info);

    /// <summary>
    /// If either the configured limit or the mod max (used only with CapAtModMaxLevel) is 0 or
    /// less, the larger value wins; otherwise the smaller one does. So 0 and 10 give 10, 5 and 10
    /// give 5, and 5 and 0 give 5. A missing host rule gives 0.
    /// </summary>
    internal static int ShareCap(UpgradeInfo info)
    {
        if (HostRules.Remote)
            return HostRules.TryRule(info.Key, out var rule) ? rule.ShareCap : 0;
        var configured = Get(info)?.ShareLimit!.Value ?? 0;
        var modMax = Plugin.CapAtModMaxLevel.Value ? Math.Max(0, info.MaxLevel()) : 0;
        return configured <= 0 || modMax <= 0 ? Math.Max(configured, modMax) : Math.Min(configured, modMax);
    }

    /// <summary>
    /// Known keys are excluded when they are handled as Consumable; unknown keys fall back to the
    /// old exclusion list.
    /// </summary>
    internal static bool Excluded(string key)
    {
        if (SyncPolicy.Consumable(key)) return true;
        return Catalog.TryGet(key, out var info)
            ? Effective(info) == UpgradeHandling.Consumable
            : SyncPolicy.Excluded(key, _oldExcluded);
    }

    /// <summary>
    /// Handling stays null for consumable upgrades.
    /// </summary>
    private sealed class Options
    {
        internal ConfigEntry<UpgradeHandling>? Handling;
        internal ConfigEntry<bool>? AllowSharing;
        internal ConfigEntry<int>? ShareLimit;
    }
}
