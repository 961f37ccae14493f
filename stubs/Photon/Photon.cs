// Stand-in of the Photon client library (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon),
// talking to the shared room server of stubs/PhotonServer. Events arrive in the receiver's next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using PhotonServer;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        internal Actor Actor;
        public int ActorNumber => Actor.Number;
        public string NickName => Actor.NickName;
        /// <summary>As in a room that does not publish user ids: only the local player's own is known.</summary>
        public string UserId => this == Photon.Pun.PhotonNetwork.LocalPlayer ? Actor.UserId : null;
        public Dictionary<string, object> CustomProperties => Actor.Properties;
    }

    public class Room
    {
        public Dictionary<int, Player> Players => Photon.Pun.PhotonNetwork.PlayerList.ToDictionary(p => p.ActorNumber);
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static RoomServer _server;
        private static int _actor;
        private static Room _room;
        private static readonly Dictionary<int, Player> Known = new();

        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static bool InRoom => _server != null && _server.Actors.Any(a => a.Number == _actor);
        public static Room CurrentRoom => InRoom ? _room : null;
        public static Player[] PlayerList => _server == null ? new Player[0] : _server.Actors.Select(PlayerFor).ToArray();
        public static Player LocalPlayer => InRoom ? Get(_actor) : null;
        public static Player MasterClient => InRoom ? Get(_server.Master) : null;
        public static bool IsMasterClient => InRoom && _server.Master == _actor;

        /// <summary>Joins the lobby's room, opening it when empty, and starts dispatching its events.</summary>
        public static void JoinRoom(RoomServer server, string nickName, string userId)
        {
            _server = server;
            // Joining completes at once here; Photon's JoinRoom takes a room name, returns
            // immediately and reports the join later through callbacks.
            _actor = server.Join(nickName, userId);
            _room = new Room();
            new GameObject("PhotonHandler").AddComponent<PhotonHandler>();
        }

        public static void LeaveRoom() { _server?.Leave(_actor); _room = null; }

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            if (!InRoom) return false;
            // Only TargetActors reach the room server; options.Receivers and the send options are
            // ignored here, while Photon sends to every other actor for ReceiverGroup.Others and
            // honours the reliability asked for.
            _server.Raise(_actor, code, content, options.TargetActors);
            return true;
        }

        private static Player Get(int actor) => PlayerList.FirstOrDefault(p => p.ActorNumber == actor);

        private static Player PlayerFor(Actor actor)
        {
            if (!Known.TryGetValue(actor.Number, out var player))
                Known[actor.Number] = player = new Player { Actor = actor };
            return player;
        }

        internal static (byte Code, int Sender, object Data)[] Take() => InRoom ? _server.Take(_actor) : new (byte, int, object)[0];
    }

    internal sealed class PhotonHandler : MonoBehaviour
    {
        private void Update()
        {
            foreach (var e in PhotonNetwork.Take())
                PhotonNetwork.NetworkingClient.Deliver(new ExitGames.Client.Photon.EventData { Code = e.Code, Sender = e.Sender, CustomData = e.Data });
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner != null && Owner == PhotonNetwork.LocalPlayer;
    }
}
