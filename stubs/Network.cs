// Stand-in for the network service's API (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), which
// can't be had here. The service itself is not rebuilt: RaiseEvent hands each event to the relay the
// host sets, and the host delivers an event to this client through LoadBalancingClient.Deliver.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public object? CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        /// <summary>When set, only these actors get the event.</summary>
        public int[]? TargetActors { get; set; }
    }

    public sealed class Player
    {
        public Player(int actorNumber, string nickName) => (ActorNumber, NickName) = (actorNumber, nickName);
        public int ActorNumber { get; }
        public string NickName { get; }
    }

    public sealed class Room
    {
        public Dictionary<int, Player> Players { get; } = new();
        public Player? GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData>? EventReceived;
        /// <summary>The host's call: an event from the service reaches this client.</summary>
        public void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Set by the host: carries a raised event to the other players.</summary>
        public static Action<byte, object?, RaiseEventOptions>? Relay { get; set; }
        public static Room? CurrentRoom { get; set; }
        public static Player? LocalPlayer { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static LoadBalancingClient NetworkingClient { get; } = new();

        public static bool RaiseEvent(byte eventCode, object? eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom || Relay == null) return false;
            Relay(eventCode, eventContent, raiseEventOptions);
            return true;
        }
    }
}
