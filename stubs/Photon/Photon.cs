/*
 * Stand-in for Photon's room client within one process, with no server. This peer is outside a
 * room, master of a room it hosts, or a guest that joined one. RaiseEvent delivers to this peer's
 * callback targets when its receivers include this peer, and hands every event to the room
 * (RoomEvents), where the host's part can read it; Deliver is the room delivering an event to this
 * peer. An RPC runs here when aimed at the local player and is otherwise handed to the room.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability { get; set; }

        public static SendOptions SendReliable => new() { Reliability = true };
        public static SendOptions SendUnreliable => new() { Reliability = false };
    }

    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public sealed class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new();

        public static bool InRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new(1);
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient.ActorNumber == LocalPlayer.ActorNumber;

        /// <summary>
        /// Stand-in only: what this peer handed to the room, events with this peer as sender and
        /// RPCs as method names.
        /// </summary>
        public static List<EventData> RoomEvents { get; } = new();
        public static List<string> RoomRpcs { get; } = new();

        /// <summary>
        /// Stand-in only: makes this peer, actor 1, master of a new room.
        /// </summary>
        public static void HostRoom() => Enter(1, 1);

        /// <summary>
        /// Stand-in only: joins a room whose master is actor 1 as the given actor.
        /// </summary>
        public static void JoinRoomAsGuest(int actorNumber) => Enter(actorNumber, 1);

        public static void LeaveRoom()
        {
            InRoom = false;
            LocalPlayer = new(1);
            MasterClient = null;
        }

        private static void Enter(int local, int master)
        {
            InRoom = true;
            LocalPlayer = new(local);
            MasterClient = local == master ? LocalPlayer : new(master);
            RoomEvents.Clear();
            RoomRpcs.Clear();
        }

        internal static void Reset()
        {
            LeaveRoom();
            callbackTargets.Clear();
            RoomEvents.Clear();
            RoomRpcs.Clear();
        }

        public static void AddCallbackTarget(object target)
        {
            if (!callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var message = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            RoomEvents.Add(message);
            if (raiseEventOptions.Receivers == ReceiverGroup.All || raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient) Deliver(message);
            return true;
        }

        /// <summary>
        /// Stand-in only: the room delivers an event to this peer.
        /// </summary>
        public static void Deliver(EventData message)
        {
            foreach (var target in callbackTargets.OfType<IOnEventCallback>().ToList()) target.OnEvent(message);
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }

        public static PhotonView Find(int viewID) => Engine.All<PhotonView>().FirstOrDefault(view => view.ViewID == viewID);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) Run(methodName, parameters);
            else PhotonNetwork.RoomRpcs.Add(methodName);
        }

        /// <summary>
        /// To all: runs here and is handed to the room.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Run(methodName, parameters);
            PhotonNetwork.RoomRpcs.Add(methodName);
        }

        private void Run(string methodName, object[] parameters)
        {
            foreach (var component in gameObject.components.OfType<MonoBehaviour>().ToList())
                component.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(component, parameters);
        }
    }
}
