using HarmonyLib;

namespace SharedUpgradesFix;

internal static class GroupedUpgradePanel
{
    internal static void Apply(Harmony harmony) { }
}
