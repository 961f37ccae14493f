using System.Collections.Generic;
using System.Linq;
using Photon.Pun;

namespace SharedUpgradesFix;

internal static class ConnectedTeam
{
    /// <summary>
    /// The upgrade ids (steam ids) of the avatars whose owners are in the room, each once.
    /// </summary>
    internal static string[] UpgradeIds(Dictionary<string, int> levels) =>
        SemiFunc.PlayerGetAll()
            .Where(p => p != null && p.photonView != null &&
                        (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.Players.ContainsKey(p.photonView.OwnerActorNr)))
            .Select(SemiFunc.PlayerGetSteamID).Where(ChargeLedgerModel.ValidOwner).Distinct().ToArray();
}
