using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.RoomMarks;

/// <summary>
/// Marks over the game's network. Every event's content is a plain int[], which the network
/// carries natively: a set is token, x, y, z, mark; a sync request is the token; an answer is
/// the token, then x, y, z, mark and author for each entry.
/// </summary>
internal static class MarkNet
{
    private const byte SetCode = 171;
    private const byte SyncRequestCode = 172;
    private const byte SyncAnswerCode = 173;

    /// <summary>This player's actor number; 0 outside a multiplayer room.</summary>
    internal static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer!.ActorNumber : 0;

    /// <summary>The player's nickname, empty when unknown, and a hue of that player's own.</summary>
    internal static (string Name, Color Color) Author(int actor)
    {
        var player = actor != 0 && PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom!.GetPlayer(actor) : null;
        // Steps of the golden angle keep neighbouring actor numbers far apart on the colour wheel.
        var hue = actor * 2.39996f;
        var color = new Color(0.6f + 0.4f * Mathf.Cos(hue), 0.6f + 0.4f * Mathf.Cos(hue - 2.0944f), 0.6f + 0.4f * Mathf.Cos(hue + 2.0944f));
        return (player?.NickName ?? "", color);
    }

    internal static void Hook() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

    internal static void SendSet(int token, Vector3Int key, Mark mark)
        => Send(SetCode, new[] { token, key.x, key.y, key.z, (int)mark }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });

    /// <summary>Asks the others for the level's marks.</summary>
    internal static void RequestSync(int token)
        => Send(SyncRequestCode, new[] { token }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });

    private static void Send(byte code, int[] content, RaiseEventOptions options)
    {
        // Outside a room there is no one to tell.
        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
        }
    }

    private static void OnEvent(EventData data)
    {
        // Other events of the game and of other mods share the stream.
        if (data.CustomData is not int[] content || content.Length == 0)
        {
            return;
        }

        switch (data.Code)
        {
            case SetCode when content.Length == 5:
                Marks.Apply(content[0], new Vector3Int(content[1], content[2], content[3]), (Mark)content[4], data.Sender, true);
                break;
            case SyncRequestCode:
                // The answer goes to the asker alone, each entry with its own author.
                var answer = new List<int> { content[0] };
                foreach (var (key, entry) in Marks.Snapshot(content[0]))
                {
                    answer.AddRange(new[] { key.x, key.y, key.z, (int)entry.Mark, entry.Author });
                }
                Send(SyncAnswerCode, answer.ToArray(), new RaiseEventOptions { TargetActors = new[] { data.Sender } });
                break;
            case SyncAnswerCode:
                for (var i = 1; i + 5 <= content.Length; i += 5)
                {
                    Marks.Apply(content[0], new Vector3Int(content[i], content[i + 1], content[i + 2]), (Mark)content[i + 3], content[i + 4], true);
                }
                break;
        }
    }
}
