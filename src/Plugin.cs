/*
 * Startup entry point for the upgrade-sharing plugin. Awake runs in a fixed order: it sets the
 * logger, copies an older config file if there is one, binds every setting into static entries,
 * adds the runtime components and installs Harmony patches. It locates the REPOLib assembly once
 * and hands that same value to each installer that asks for it. Several installers sit in their
 * own try/catch, so if one of them fails it only logs a warning and the rest still load. Start
 * runs later and fills the upgrade catalog for option registration. The static config entries are
 * read directly by other classes, such as the shop filter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SharedUpgradesFix;

/// <summary>
/// Soft dependencies only affect load order: BepInEx loads those plugins first when they are
/// present, and this one still loads without them. The incompatibility attributes stop BepInEx from
/// loading this plugin when either listed plugin is installed.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("SolarAaron.SLRUpgradePack", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("DarkSpider90.TextUpgradesUIScale", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("Vippy.SharedUpgradesPlus")]
[BepInIncompatibility("DorbeRo.SharedUpgradesPlusCompatibilityTweaks")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as the plugin id, the Harmony instance id and the base name of the config file.
    /// Changing it gives users a fresh config file and a separate patch owner.
    /// </summary>
    public const string Guid = "DorbeRo.SharedUpgradesModCompatibilityQoL";
    /// <summary>
    /// The older plugin id has two uses here: CarryOverSettings builds the old ".cfg" file name
    /// from it, and it appears in an incompatibility attribute, so both plugins cannot load
    /// together.
    /// </summary>
    internal const string LegacyGuid = "DorbeRo.SharedUpgradesPlusCompatibilityTweaks";
    public const string Name = "SharedUpgrades - Mod Compatibility and QoL Focused";
    public const string Version = "1.0.1";
    /// <summary>
    /// Null until the first line of Awake, so nothing may log before Awake begins.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// All entries stay null until BindConfig runs. Other classes read them statically, so any
    /// patch that fires before binding would hit null. Debug is the only member that checks for
    /// that.
    /// </summary>
    internal static ConfigEntry<bool> EnableSharing = null!, ShareModded = null!, CapAtModMaxLevel = null!, SendPopups = null!, ShowPopups = null!, DebugLogging = null!;
    internal static ConfigEntry<float> PopupSeconds = null!, ReconcileSeconds = null!;
    internal static ConfigEntry<bool> ReconcileHighest = null!, TrackConsumableCharges = null!, FitUpgradePanel = null!,
        GrantConsumablesToLateJoiners = null!, ShowTeamPooledLevels = null!, SyncTeamContributions = null!,
        RepairSlrTeamIdentity = null!, RepairMoreItemValue = null!, RepairMoreItemResist = null!,
        HideFinishedUpgrades = null!;
    internal static ConfigEntry<string> ExtraOneAndDone = null!, ShopStopsAtLevel = null!;

    // Keeps existing users' choices from the earlier plugin's config file.
    private void CarryOverSettings()
    {
        // The copy happens at most once: later launches find the new file and return early, so
        // users' current settings are never overwritten by the old file.
        try
        {
            var path = Config.ConfigFilePath;
            // An existing file means the user already has settings under the current id, so the
            // old file is ignored.
            if (File.Exists(path)) return;
            var oldPath = Path.Combine(Paths.ConfigPath, LegacyGuid + ".cfg");
            if (!File.Exists(oldPath)) return;
            File.Copy(oldPath, path);
            // Reloads the in-memory config from the copied file. Without this, the Bind calls that
            // follow would see the old values as missing and write the defaults instead.
            Config.Reload();
            Log.LogInfo("Imported upgrade choices from " + Path.GetFileName(oldPath) + ".");
        }
        catch (Exception e) { Log.LogWarning("Could not carry over existing settings: " + e.GetBaseException().Message); }
    }

    private void Awake()
    {
        // Set first, because CarryOverSettings and every later step log through this field.
        Log = Logger;
        // Runs before BindConfig so the bound entries pick up the carried-over values rather than
        // the defaults.
        CarryOverSettings();
        UpgradeOptions.Initialize(Config);
        // Must come before the patches below are installed, since patched methods such as the shop
        // filter read these static entries when they run.
        BindConfig();
        gameObject.AddComponent<Popups>();
        Net.Register();

        gameObject.AddComponent<HostRules>();
        gameObject.AddComponent<HighestSync>();

        // Gives null when REPOLib is not installed, and the lookup continues through the fallback
        // below.
        var repoLibPlugin = Chainloader.PluginInfos.TryGetValue("REPOLib", out var p) ? p : null;
        // Prefers the assembly of the running plugin instance. Otherwise it searches loaded
        // assemblies by name, which finds REPOLib when it is loaded without a plugin instance. The
        // result may still be null, and each consumer receives it unchanged.
        var repoLibAssembly = repoLibPlugin?.Instance != null
            ? repoLibPlugin.Instance.GetType().Assembly
            : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "REPOLib");
        Catalog.InitRepoLib(repoLibAssembly);

        // A single Harmony instance, keyed by the plugin id, owns every patch this plugin
        // installs.
        var harmony = new Harmony(Guid);
        UpgradeAuthority.Install(harmony, repoLibAssembly);
        // Each wrapped installer only warns on failure, so a game or mod change that breaks one
        // feature leaves the remaining features loading.
        try { PermanentPickups.Install(harmony, repoLibAssembly); }
        catch (Exception e) { Log.LogWarning("Permanent pickup receipts unavailable: " + e.GetBaseException().Message); }
        TeamEffectCompat.Apply(harmony);
        TeamContributionSync.Initialize(repoLibAssembly);
        gameObject.AddComponent<TeamContributionSync>();
        TeamUpgradeDisplay.Apply(harmony);
        gameObject.AddComponent<TeamUpgradeDisplay>();

        MoreInterop.Apply(harmony);
        // Unlike the REPOLib lookup, this one has no assembly-name fallback. The assembly is
        // passed only when the plugin instance exists, and null otherwise.
        var moreInfo = Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out var mp) ? mp : null;
        try
        {
            ChargeLedger.Apply(harmony, repoLibAssembly,
                moreInfo?.Instance != null ? moreInfo.Instance.GetType().Assembly : null);
        }
        catch (Exception e) { Log.LogWarning("Consumable ledger setup unavailable: " + e.GetBaseException().Message); }
        // The component is added even if the ledger patches above failed to install.
        gameObject.AddComponent<ChargeLedger>();
        GroupedUpgradePanel.Apply(harmony);
        try { ShopUpgradeFilter.Apply(harmony); }
        catch (Exception e) { Log.LogWarning("Shop upgrade filter unavailable: " + e.GetBaseException().Message); }
        try { VoodooDollDamage.Apply(harmony, Config); }
        catch (Exception e) { Log.LogWarning("Voodoo doll reverse unavailable: " + e.GetBaseException().Message); }
        gameObject.AddComponent<UpgradePanelRefresh>();
        Log.LogInfo("Standalone upgrade sharing ready. The host sets permanent targets, tracks life charges and synchronizes team contributions.");
    }

    /// <summary>
    /// Unity calls Start after Awake, before the first frame, so the catalog is read later than
    /// this plugin's own setup rather than in the middle of it.
    /// </summary>
    private void Start()
    {
        Catalog.RefreshForDisplay();
        UpgradeOptions.Register(Catalog.All);
    }

    /// <summary>
    /// BepInEx stores each entry by section and key. Renaming either one loses users' saved values,
    /// and the description text is shown to users as the setting's help.
    /// </summary>
    private void BindConfig()
    {
        TrackConsumableCharges = Config.Bind("Consumable charges", "HostChargeLedger", true,
            "The host records real consumable purchases and each player's own spending. Share pickups immediately; "
            + "late/new players receive historical grants without refilling a returning player's used charges. "
            + "Ledger saves with the run. Requires this version on everyone. Cooldown-based Second Chance retains "
            + "its native behavior. In a lobby, the current host controls this setting. Your saved value is used "
            + "when hosting or playing offline.");
        GrantConsumablesToLateJoiners = Config.Bind("Consumable charges", "GrantHistoryOnJoin", true,
            "Give newly joined players the ledger's grant history, and returning players purchases missed while "
            + "away, minus their own saved spending. Off skips historical grants while keeping new pickups shared "
            + "immediately. In a lobby, the current host controls this setting. Your saved value is used when "
            + "hosting or playing offline.");
        FitUpgradePanel = Config.Bind("Display", "FitUpgradePanel", true,
            "Place the upgrade list just below stamina and keep the game's original font size. Lists too long for "
            + "one column split into two, and text shrinks only if two columns still would not fit the free HUD "
            + "space. Works alongside TextUpgradesUIScale; disabling this fitting restores the native landing "
            + "position and lets that mod control its own layout. In a lobby, the current host controls this "
            + "setting. Your saved value is used when hosting or playing offline.");
        SyncTeamContributions = Config.Bind("Team effects", "SynchronizeContributions", true,
            "Repair each connected player's own permanent team-pooled contribution on every machine. "
            + "Never copy a team total into individual counts or refill consumable charges. Install on everyone. "
            + "In a lobby, the current host controls this setting. Your saved value is used when hosting or "
            + "playing offline.");
        RepairSlrTeamIdentity = Config.Bind("Team effects", "SLRUpgradePack", true,
            "Fix SLR Valuable Density's connected-player pool lookup using avatar upgrade IDs when Photon user IDs "
            + "are missing or differ. Includes dead connected contributors; retains native value/durability "
            + "active-player eligibility. In a lobby, the current host controls this setting. Your saved value is "
            + "used when hosting or playing offline.");
        RepairMoreItemValue = Config.Bind("Team effects", "MoreUpgradesItemValue", true,
            "Fix MoreUpgrades Item Value using the sum of connected contributions rather than the last iterated "
            + "player's level. Automatically uses TeamPooled handling; one contribution per purchase. "
            + "In a lobby, the current host controls this setting. Your saved value is used when hosting or "
            + "playing offline.");
        RepairMoreItemResist = Config.Bind("Team effects", "MoreUpgradesItemResist", true,
            "Item Resist is personal by default: it uses the levels of the players holding the item, "
            + "or the last grabber. This option matters only if Item Resist's Handling is explicitly set to "
            + "TeamPooled, which applies connected contributions once regardless of who grabs. "
            + "In a lobby, the current host controls this setting. Your saved value is used when hosting "
            + "or playing offline.");
        ShowTeamPooledLevels = Config.Bind("Display", "ShowTeamPooledLevels", true,
            "Group the upgrade panel under External Map and Personal, with indented entries. External Map shows "
            + "one pooled total, including Investor, without granting extra individual copies. Zero remaining life "
            + "charges are hidden. Cosmetic layout only. In a lobby, the current host controls this setting. Your "
            + "saved value is used when hosting or playing offline.");
        EnableSharing = Config.Bind("Sharing", "Enabled", true,
            "Share upgrades under the host's named per-upgrade rules. In a lobby, the current host controls this "
            + "setting. Your saved value is used when hosting or playing offline.");
        ShareModded = Config.Bind("Sharing", "ShareModdedUpgrades", true,
            "Include supported REPOLib upgrades in sharing. In a lobby, the current host controls this setting. "
            + "Your saved value is used when hosting or playing offline.");
        CapAtModMaxLevel = Config.Bind("Sharing", "CapAtModMaxLevel", true,
            "Respect the content mod's maximum when applying shared permanent levels and consumable grants. In a "
            + "lobby, the current host controls this setting. Your saved value is used when hosting or playing "
            + "offline.");
        SendPopups = Config.Bind("Popups", "SendSharePopups", true,
            "Host: tell each player when they receive a shared upgrade. Only players who also have this patch see it. "
            + "In a lobby, the current host controls this setting. Your saved value is used when hosting or "
            + "playing offline.");
        ShowPopups = Config.Bind("Popups", "ShowSharePopups", true,
            "Show upgrade sharing pop-ups at the bottom left of your screen.");
        // Popups.Show never uses less than one second, even when this value is smaller.
        PopupSeconds = Config.Bind("Popups", "PopupSeconds", 4f, "How long a built-in pop-up stays on screen.");
        HideFinishedUpgrades = Config.Bind("Shop", "HideFinishedUpgrades", true,
            "Stop stocking an upgrade once another copy would do nothing for anyone connected. Covers one-and-done "
            + "upgrades (Map Player Count, Map Player Tracker, Map Enemy Tracker, Map Cosmetics Tracker, Valuable "
            + "Count) upgrades at their own limit (Max Purchase Amount or Maximum Level), upgrades whose chance is "
            + "already 100% (SLRUpgradePack's Safe Trigger), and levels listed in ShopStopsAtLevel. Until then, the "
            + "shop carries no more copies than the team can use. Also applies to upgrade stand rerolls. Only the "
            + "host stocks the shop, so only the host's setting counts.");
        // Read on each shop scan. Catalog.MatchesAny compares it against each upgrade's catalog
        // entry.
        ExtraOneAndDone = Config.Bind("Shop", "ExtraOneAndDoneUpgrades", "",
            "More upgrades to treat as one-and-done, separated by commas. Use the name from this mod's upgrade "
            + "sections, such as Map Zoom. Needs HideFinishedUpgrades on. Only the host's setting counts.");
        // Parsed on each scan by ShopUpgradePolicy.ListedLevel. Entries are split on commas or
        // semicolons, and the last '=' separates the name from the level. Entries with an
        // unparsable or non-positive level are skipped, and the first matching name wins.
        ShopStopsAtLevel = Config.Bind("Shop", "ShopStopsAtLevel", "",
            "Upgrades whose effect is full before their own limit, as Name=Level separated by commas, such as "
            + "Panic Response=10. The shop stops stocking one once every connected player has that many. This can "
            + "only lower a limit, never raise one. Use the name from this mod's upgrade sections. Needs "
            + "HideFinishedUpgrades on. Only the host's setting counts.");
        DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log every decision this patch makes.");
        ReconcileHighest = Config.Bind("Reconciliation", "MatchHighestPermanentLevel", true,
            "Raise permanent upgrades to the highest connected player's level. Pooled contributions and life charges follow their own rules. "
            + "Install this mod on all players. "
            + "In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
        // The 1-30 range appears only in the description text. The value is passed to users
        // unvalidated at bind time.
        ReconcileSeconds = Config.Bind("Reconciliation", "CheckSeconds", 2f,
            "Seconds between periodic catch-up checks (1-30). Observed upgrades are processed immediately in a batch. Client and host recovery snapshots run every 5 seconds. In a lobby, the current host controls this setting. Your saved value is used when hosting or playing offline.");
    }

    /// <summary>
    /// The null check lets this be called before BindConfig without throwing. Output goes to the
    /// normal log at Info level with a "[debug]" prefix.
    /// </summary>
    internal static void Debug(string msg) { if (DebugLogging != null && DebugLogging.Value) Log.LogInfo("[debug] " + msg); }
}
