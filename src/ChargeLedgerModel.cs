using System;

namespace SharedUpgradesFix;

// Charge bookkeeping without Unity, Photon or game references.
internal static class ChargeLedgerModel
{
    internal static bool ValidOwner(string owner) => !string.IsNullOrWhiteSpace(owner) && owner.Length <= 64;

    /// <summary>
    /// The keys HostRules.Receive accepts: "playerUpgrade" and an id, at most 128 characters.
    /// </summary>
    internal static bool ValidKey(string key) =>
        key != null && key.Length <= 128 && key.Length > "playerUpgrade".Length &&
        key.StartsWith("playerUpgrade", StringComparison.Ordinal);
}
