/*
 * Tests the mark store, room keys, room names and the network layer through xUnit facts. The facts
 * share the static Marks state, so each one first calls Marks.Enter with a level number of its
 * own. Modules are real GameObjects placed on x and z. The network fact swaps Photon's relay for a
 * list that records each outgoing event, then replays recorded events as if player 5 had sent
 * them.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Lorrato.RoomMarks.Tests;

/// <summary>The rules the jobs rest on, through the plug-in's own classes.</summary>
public class Rules
{
    /// <summary>
    /// The x, y and z of this key (1, 0, 2) reappear as the second to fourth ints of each event
    /// payload below.
    /// </summary>
    private static readonly Vector3Int Room = new(1, 0, 2);

    private static Module Module(string name, float x, float z)
    {
        var module = new GameObject(name).AddComponent<Module>();
        module.transform.position = new Vector3(x, 0f, z);
        return module;
    }

    [Fact]
    public void Apply_stores_only_real_changes_and_changes_to_other_levels_silently()
    {
        Marks.Enter(11);
        var version = Marks.Version;
        // Setting None on an unmarked room is no change, and repeating Danger by the same author
        // is none either, but a new author is.
        Assert.False(Marks.Apply(11, Room, Mark.None, 2, true));
        Assert.True(Marks.Apply(11, Room, Mark.Danger, 2, true));
        Assert.False(Marks.Apply(11, Room, Mark.Danger, 2, true));
        Assert.True(Marks.Apply(11, Room, Mark.Danger, 3, true));
        Assert.Equal(3, Marks.GetEntry(Room).Author);
        // Level 0 is refused; level 12 is stored yet skips the version, so only the two changes at
        // level 11 count and Get still reads Danger.
        Assert.False(Marks.Apply(0, Room, Mark.Later, 2, true));
        Assert.True(Marks.Apply(12, Room, Mark.Later, 2, true));
        Assert.Equal(version + 2, Marks.Version);
        Assert.Equal(Mark.Danger, Marks.Get(Room));
    }

    [Fact]
    public void Enter_keeps_only_its_level_and_Leave_drops_it()
    {
        Marks.Enter(21);
        Marks.Apply(21, Room, Mark.Checked, 0, false);
        Marks.Apply(22, Room, Mark.Later, 2, true);
        Marks.Apply(23, Room, Mark.Danger, 2, true);
        // Entering 22 keeps 22's entry and drops 21's and 23's; Leave then resets Current to 0 and
        // clears everything.
        Marks.Enter(22);
        Assert.Equal(Mark.Later, Marks.Get(Room));
        Assert.Empty(Marks.Snapshot(21));
        Assert.Empty(Marks.Snapshot(23));
        Marks.Leave();
        Assert.Equal(0, Marks.Current);
        Assert.Empty(Marks.Snapshot(22));
        Assert.Equal(Mark.None, Marks.Get(Room));
    }

    [Fact]
    public void Level_token_and_keys_come_from_module_positions_in_any_order()
    {
        var (a, b) = (Module("a", 3.26f, -1.1f), Module("b", 10f, 5f));
        // The position (3.26, -1.1) is pinned to the key (7, 0, -2), so any change to how
        // positions map to keys fails here.
        Assert.Equal(new Vector3Int(7, 0, -2), Marks.Key(a));
        Assert.Equal(Marks.LevelToken([a, b]), Marks.LevelToken([b, a]));
        Assert.NotEqual(Marks.LevelToken([a, b]), Marks.LevelToken([a]));
    }

    [Theory]
    [InlineData("Module - Manor - Kitchen(Clone)", "Kitchen")]
    [InlineData(" Attic (Clone)", "Attic")]
    public void Room_name_is_the_part_after_the_last_dash(string module, string room)
        => Assert.Equal(room, MarkOverlay.RoomName(Module(module, 0f, 0f)));

    [Fact]
    public void Network_sets_and_sync_answers_go_to_the_right_players_with_their_authors()
    {
        // A null Targets entry means the event went to everyone in the room.
        var sent = new List<(byte Code, int[] Content, int[]? Targets)>();
        var room = new Photon.Realtime.Room();
        room.Players[1] = new Player(1, "Ann");
        room.Players[5] = new Player(5, "Bob");
        (PhotonNetwork.CurrentRoom, PhotonNetwork.LocalPlayer) = (room, room.Players[1]);
        PhotonNetwork.Relay = (code, content, options) => sent.Add((code, (int[])content!, options.TargetActors));
        MarkNet.Hook();
        // Feeds an event in as if actor 5, Bob, had sent it.
        void Deliver(byte code, int[] content) => PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = 5 });
        try
        {
            Marks.Enter(31);
            Marks.Set(Room, Mark.Danger);
            // The payload of a set is the level, then x, y and z, then the mark.
            Assert.Equal(new[] { 31, 1, 0, 2, (int)Mark.Danger }, sent[0].Content);
            Assert.Null(sent[0].Targets);

            // Bob asks; the answer goes to Bob alone and names Ann as the author.
            MarkNet.RequestSync(31);
            Deliver(sent[1].Code, sent[1].Content);
            // A sync answer adds the author's actor number after each entry.
            Assert.Equal(new[] { 31, 1, 0, 2, (int)Mark.Danger, 1 }, sent[2].Content);
            Assert.Equal(new[] { 5 }, sent[2].Targets);

            // An answer's entries keep their authors; a set takes its sender as the author.
            Marks.Leave();
            // Re-entering the level empties it, so the author seen next comes only from the
            // answer.
            Marks.Enter(31);
            Deliver(sent[2].Code, sent[2].Content);
            Assert.Equal(1, Marks.GetEntry(Room).Author);
            Deliver(sent[0].Code, [31, 1, 0, 2, (int)Mark.Later]);
            Assert.Equal((Mark.Later, 5), (Marks.Get(Room), Marks.GetEntry(Room).Author));
            Assert.Equal("Bob", MarkNet.Author(5).Name);

            // Outside a room nothing is sent.
            PhotonNetwork.CurrentRoom = null;
            Marks.Set(Room, Mark.Checked);
            // The count stays at three, so nothing was relayed.
            Assert.Equal(3, sent.Count);
        }
        finally
        {
            (PhotonNetwork.CurrentRoom, PhotonNetwork.Relay) = (null, null);
        }
    }
}
