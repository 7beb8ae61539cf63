/*
 * Carries mod messages over a single Photon custom event code taken from the config. Each payload
 * is an object array that starts with the op code as a byte, followed by the arguments. OnEvent
 * strips that byte and raises OnMessageReceived with the sender's actor number. When this client
 * is the master or the game is offline, sends to the master are handled in-process without going
 * over the network.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace PoltergeistProtocol.Networking;

public sealed class PoltergeistNetworkBus : IOnEventCallback
{
    /// <summary>
    /// Keeps Register and Unregister from adding or removing the callback target more than once.
    /// </summary>
    private bool _registered;

    public event Action<PoltergeistOpCode, object[], int> OnMessageReceived;

    public void Register()
    {
        if (_registered)
        {
            return;
        }

        PhotonNetwork.AddCallbackTarget(this);
        _registered = true;
    }

    public void Unregister()
    {
        if (!_registered)
        {
            return;
        }

        PhotonNetwork.RemoveCallbackTarget(this);
        _registered = false;
    }

    public void SendToMaster(PoltergeistOpCode opCode, params object[] args)
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            // Local delivery passes the local actor number, or 0 when there is no local player, in
            // the sender slot.
            int localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            OnMessageReceived?.Invoke(opCode, args ?? Array.Empty<object>(), localActor);
            return;
        }

        Raise(opCode, ReceiverGroup.MasterClient, args);
    }

    public void SendToAll(PoltergeistOpCode opCode, bool includeSelf, params object[] args)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            if (includeSelf)
            {
                // Offline, the sender is reported as 0. When includeSelf is false, nothing is
                // delivered at all.
                OnMessageReceived?.Invoke(opCode, args ?? Array.Empty<object>(), 0);
            }

            return;
        }

        Raise(opCode, includeSelf ? ReceiverGroup.All : ReceiverGroup.Others, args);
    }

    private static void Raise(PoltergeistOpCode opCode, ReceiverGroup receivers, object[] args)
    {
        byte eventCode = Plugin.ConfigSettings.PhotonEventCode.Value;
        // For example, args (5, "x") become [(byte)opCode, 5, "x"]. With null or no args, the
        // payload holds just the op code.
        object[] payload = new object[(args?.Length ?? 0) + 1];
        payload[0] = (byte)opCode;
        if (args != null && args.Length > 0)
        {
            Array.Copy(args, 0, payload, 1, args.Length);
        }

        RaiseEventOptions options = new RaiseEventOptions { Receivers = receivers };
        // Reliable sending makes Photon retry and keep these events in order.
        PhotonNetwork.RaiseEvent(eventCode, payload, options, SendOptions.SendReliable);
    }

    public void OnEvent(EventData photonEvent)
    {
        // Events with any other code are ignored.
        if (Plugin.ConfigSettings == null || photonEvent.Code != Plugin.ConfigSettings.PhotonEventCode.Value)
        {
            return;
        }

        // Payloads that are not an object array, or whose first element is not a byte, are dropped
        // without notice.
        if (photonEvent.CustomData is not object[] data || data.Length < 1 || data[0] is not byte raw)
        {
            return;
        }

        PoltergeistOpCode opCode = (PoltergeistOpCode)raw;
        // A payload holding only the op code yields an empty args array, never null.
        object[] args = new object[data.Length - 1];
        if (args.Length > 0)
        {
            Array.Copy(data, 1, args, 0, args.Length);
        }

        OnMessageReceived?.Invoke(opCode, args, photonEvent.Sender);
    }
}
