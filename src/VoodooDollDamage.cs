using BepInEx.Configuration;
using HarmonyLib;

namespace SharedUpgradesFix;

internal static class VoodooDollDamage
{
    internal static void Apply(Harmony harmony, ConfigFile config) { }
}
