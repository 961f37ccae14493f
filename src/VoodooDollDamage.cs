using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace SharedUpgradesFix;

/// <summary>
/// WesleysEnemies' voodoo doll passes a hit's damage on to the player linked to it. With the
/// setting on, the damage goes to the player who hit the doll instead.
/// </summary>
internal static class VoodooDollDamage
{
    private static ConfigEntry<bool> _reverse = null!;

    internal static void Apply(Harmony harmony, ConfigFile config)
    {
        _reverse = config.Bind("Voodoo doll", "ReverseDamage", true,
            "WesleysEnemies: a hit on the voodoo doll hurts the player who hit it instead of the player linked to the doll.");
        if (!Chainloader.PluginInfos.TryGetValue("WesleysEnemies", out var info) || info.Instance == null) return;
        var hit = AccessTools.DeclaredMethod(info.Instance.GetType().Assembly.GetType("WesleysEnemies.VoodooDoll"), "OnHit",
                      new[] { typeof(PlayerAvatar), typeof(int) }) ?? throw new MissingMethodException("WesleysEnemies.VoodooDoll.OnHit");
        harmony.Patch(hit, prefix: new HarmonyMethod(typeof(VoodooDollDamage), nameof(Reverse)));
    }

    private static bool Reverse(PlayerAvatar hitter, int damage)
    {
        if (!_reverse.Value || hitter == null) return true;
        hitter.playerHealth.Hurt(damage);
        return false;
    }
}
