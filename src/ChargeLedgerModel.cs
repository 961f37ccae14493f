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

    /// <summary>
    /// Remaining charges after grants for purchases the player has not seen: one each, up to a
    /// positive cap, or none when they are only marked seen. Charges above the cap stay.
    /// Example: 1 charge, 3 missed, cap 2 gives 2; with grant false it stays 1.
    /// </summary>
    internal static int Grant(int charges, int missed, int cap, bool grant) =>
        grant && missed > 0 ? Math.Max(charges, (int)Math.Min(cap > 0 ? cap : int.MaxValue, (long)Math.Max(0, charges) + missed)) : charges;

    /// <summary>
    /// Remaining charges after spending, never below 0.
    /// </summary>
    internal static int Spend(int charges, int spent) => Math.Max(0, charges - Math.Max(0, spent));
}
