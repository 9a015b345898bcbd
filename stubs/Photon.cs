// Stand-in for Photon PUN networking: room state that the host sets, events handed to this client's
// callback targets by their receiver group, and a record of every event that went out.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<IOnEventCallback> targets = new List<IOnEventCallback>();
        /// <summary>Every event raised here, with who it went to, for the host to read.</summary>
        public static readonly List<(EventData Event, ReceiverGroup Receivers)> Sent = new List<(EventData, ReceiverGroup)>();

        public static bool InRoom { get; set; }
        public static bool IsConnectedAndReady { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player MasterClient { get; set; }
        public static Player LocalPlayer { get; set; }

        public static void AddCallbackTarget(object target) { if (target is IOnEventCallback callback) targets.Add(callback); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target as IOnEventCallback);

        public static void RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            EventData sent = new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent };
            Sent.Add((sent, options.Receivers));
            if (options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient))
                Receive(sent);
        }

        /// <summary>The host's part: an event arrives at this client, from any actor.</summary>
        public static void Receive(EventData received)
        {
            foreach (IOnEventCallback target in targets.ToList()) target.OnEvent(received);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(Resources.Load<GameObject>(prefabName), position, rotation);
    }
}
