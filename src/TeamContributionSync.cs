using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SharedUpgradesFix;

internal sealed class TeamContributionSync : MonoBehaviour
{
    internal static bool Applying { get; private set; }

    internal static void Initialize(Assembly repoLib) { }
    internal static void Request() { }
    internal static void ReceiveReport(int actor, string owner, Dictionary<string, int> levels) { }
    internal static void ReceiveState(int sender, string owner, Dictionary<string, int> levels) { }
}
