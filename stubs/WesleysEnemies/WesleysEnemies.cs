// Stand-in of the WesleysEnemies mod (GUID "WesleysEnemies"): a voodoo doll linked to a player,
// whose hit passes the hit's damage on to the linked player's health.
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace WesleysEnemies
{
    [BepInPlugin("WesleysEnemies", "WesleysEnemies", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new GameObject("Voodoo doll").AddComponent<VoodooDoll>();
    }

    public class VoodooDoll : MonoBehaviour
    {
        private static VoodooDoll instance;
        /// <summary>The player the doll is bound to: the room's host when it is first hit.</summary>
        public PlayerAvatar linkedPlayer;

        private void Awake() => instance = this;

        public void OnHit(PlayerAvatar hitter, int damage) => linkedPlayer.playerHealth.Hurt(damage);

        /// <summary>The player hits the doll for 10 damage; returns this game's health of the linked player and the hitter.</summary>
        public static string HitBy(string steamId)
        {
            var hitter = SemiFunc.PlayerAvatarGetFromSteamID(steamId);
            if (instance.linkedPlayer == null) instance.linkedPlayer = SemiFunc.PlayerGetAll().First(a => a.photonView.Owner == PhotonNetwork.MasterClient);
            instance.OnHit(hitter, 10);
            var linked = instance.linkedPlayer;
            return $"{linked.playerName} {linked.playerHealth.health}, {hitter.playerName} {hitter.playerHealth.health}";
        }
    }
}
