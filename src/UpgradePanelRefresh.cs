using UnityEngine;

namespace SharedUpgradesFix;

/// <summary>
/// Re-fetches an open upgrade panel once per request, after the frame's level changes.
/// </summary>
internal sealed class UpgradePanelRefresh : MonoBehaviour
{
    private static bool _requested;

    internal static void Request() => _requested = true;

    private void LateUpdate()
    {
        if (!_requested) return;
        _requested = false;
        if (StatsUI.instance != null) StatsUI.instance.Fetch();
    }
}
