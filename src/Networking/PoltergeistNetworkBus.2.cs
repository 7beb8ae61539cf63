using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace PoltergeistProtocol.Networking;

/// <summary>
/// All traffic uses one Photon event code from config. Payload element 0 is the op byte and the
/// rest are arguments.
/// </summary>
public sealed class PoltergeistNetworkBus : IOnEventCallback
{
    public event Action<PoltergeistOpCode, object[], int> OnMessageReceived;
    private bool _registered;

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
        // On the host or in singleplayer, the message is delivered locally without the network.
        // The sender is the local actor number, or 0 with no local player.
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
        {
            int sender = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            OnMessageReceived?.Invoke(opCode, args ?? Array.Empty<object>(), sender);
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
                // Singleplayer delivery always reports sender 0.
                OnMessageReceived?.Invoke(opCode, args ?? Array.Empty<object>(), 0);
            }

            return;
        }

        Raise(opCode, includeSelf ? ReceiverGroup.All : ReceiverGroup.Others, args);
    }

    private static void Raise(PoltergeistOpCode opCode, ReceiverGroup receivers, object[] args)
    {
        var cfg = Plugin.ConfigSettings;
        byte code = cfg.PhotonEventCode.Value;

        // The op code is prepended to the arguments: args (a, b) become [op, a, b], length 3.
        object[] payload = new object[(args != null ? args.Length : 0) + 1];
        payload[0] = (byte)opCode;
        if (args != null && args.Length > 0)
        {
            Array.Copy(args, 0, payload, 1, args.Length);
        }

        var options = new RaiseEventOptions { Receivers = receivers };
        // Reliable sending so messages are not silently lost.
        PhotonNetwork.RaiseEvent(code, payload, options, SendOptions.SendReliable);
    }

    public void OnEvent(EventData photonEvent)
    {
        // Events with other codes are ignored. Payloads that are not an array, are empty, or do
        // not start with a byte are dropped.
        if (Plugin.ConfigSettings == null || photonEvent.Code != Plugin.ConfigSettings.PhotonEventCode.Value)
        {
            return;
        }

        if (!(photonEvent.CustomData is object[] data) || data.Length < 1 || !(data[0] is byte rawOp))
        {
            return;
        }

        var opCode = (PoltergeistOpCode)rawOp;
        object[] args = new object[data.Length - 1];
        if (args.Length > 0)
        {
            Array.Copy(data, 1, args, 0, args.Length);
        }

        OnMessageReceived?.Invoke(opCode, args, photonEvent.Sender);
    }
}
