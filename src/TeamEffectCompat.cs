using HarmonyLib;

namespace SharedUpgradesFix;

internal static class TeamEffectCompat
{
    internal static void Apply(Harmony harmony) { }
}

/// <summary>
/// The level at which an upgrade's effect is already full. 0 means none is known.
/// </summary>
internal static class EffectCeiling
{
    internal static int For(UpgradeInfo info) => 0;
}
