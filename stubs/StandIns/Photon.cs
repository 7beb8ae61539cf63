// Stand-in for Photon PUN and Realtime: one local client that is master. RaiseEvent reaches the
// registered callbacks by receiver group, events for other clients are kept in an outbox, and the
// start program can hand in an event from another actor. Only what src/ and the start program use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();

        /// <summary>Events raised for other clients: code, receivers, payload.</summary>
        public static readonly List<(byte code, ReceiverGroup receivers, object data)> Outbox = new List<(byte, ReceiverGroup, object)>();

        public static bool IsMasterClient => true;
        public static Player LocalPlayer { get; } = new Player(1);

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>The local client is master, so All and MasterClient reach it at once; Others goes out only.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            if (receivers != ReceiverGroup.MasterClient) Outbox.Add((eventCode, receivers, eventContent));
            if (receivers != ReceiverGroup.Others) Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        /// <summary>An event arriving from the network, such as another ghost's request.</summary>
        public static void Deliver(EventData photonEvent)
        {
            foreach (var target in Targets.OfType<IOnEventCallback>().ToList()) target.OnEvent(photonEvent);
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        private static int _nextViewId = 1001;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        public int ViewID { get; private set; }
        public int OwnerActorNr { get; set; } = 1;

        private void Awake()
        {
            ViewID = _nextViewId++;
            Views[ViewID] = this;
        }

        private void OnDestroy() => Views.Remove(ViewID);

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        /// <summary>Every target group includes this client here, so the method runs locally by name.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var mb in gameObject.Components.OfType<MonoBehaviour>().ToList())
            {
                var method = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(mb, parameters);
            }
        }
    }
}
