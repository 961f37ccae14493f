// Stand-in of the Photon room server: one per lobby, shared by all its games. Actors join and
// leave, the first remaining actor is master, and a raised event waits in each receiver's queue.
using System.Collections.Generic;
using System.Linq;

namespace PhotonServer
{
    public sealed class Actor
    {
        public int Number;
        public string NickName, UserId;
        public readonly Dictionary<string, object> Properties = new();
        internal readonly Queue<(byte Code, int Sender, object Data)> Inbox = new();
    }

    public sealed class RoomServer
    {
        private readonly List<Actor> _actors = new();
        private int _next = 1;

        public IReadOnlyList<Actor> Actors { get { lock (_actors) return _actors.ToArray(); } }
        public int Master { get { lock (_actors) return _actors.Count == 0 ? 0 : _actors[0].Number; } }

        public int Join(string nickName, string userId)
        {
            lock (_actors) { _actors.Add(new Actor { Number = _next, NickName = nickName, UserId = userId }); return _next++; }
        }

        public void Leave(int actor) { lock (_actors) _actors.RemoveAll(a => a.Number == actor); }

        /// <summary>To the target actors, or without targets to everyone but the sender.</summary>
        public void Raise(int sender, byte code, object data, int[] targets)
        {
            lock (_actors)
                foreach (var actor in _actors)
                    if (targets != null ? targets.Contains(actor.Number) : actor.Number != sender)
                        actor.Inbox.Enqueue((code, sender, data));
        }

        public (byte Code, int Sender, object Data)[] Take(int actor)
        {
            lock (_actors)
            {
                var found = _actors.FirstOrDefault(a => a.Number == actor);
                if (found == null) return new (byte, int, object)[0];
                var events = found.Inbox.ToArray();
                found.Inbox.Clear();
                return events;
            }
        }
    }
}
