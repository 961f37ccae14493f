using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SharedUpgradesFix;

internal sealed class ChargeLedger : MonoBehaviour
{
    internal static bool Applying { get; private set; }

    internal static void Apply(Harmony harmony, Assembly repoLib, Assembly moreUpgrades) { }
    internal static void ReceiveState(int sender, object payload) { }
    internal static void ReceivePurchase(int sender, object payload) { }
    internal static void ReceiveSpend(int sender, object payload) { }
    internal static void Send(int[] actors) { }
    internal static bool OwnsCandidate(string key) => false;
    internal static bool Owns(string key) => false;
    internal static Dictionary<string, int> Display(string steamId, Dictionary<string, int> levels) => levels;
}
