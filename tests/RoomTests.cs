using System.Linq;
using IxviZo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class RoomTests
{
    /// <summary>
    /// Actor 1 is the master in rooms that World.Level joins; actor 2 plays the other player.
    /// </summary>
    static readonly Player Master = new(1), Other = new(2);

    /// <summary>
    /// The avatar is owned by actor 2 and added to the player list, so the master can measure how
    /// far the requester stands from the radio.
    /// </summary>
    static PlayerAvatar Visitor(RadioPlayback radio, float distance)
    {
        var avatar = new GameObject("Visitor").AddComponent<PlayerAvatar>();
        (avatar.photonView = avatar.gameObject.AddComponent<PhotonView>()).OwnerActorNr = Other.ActorNumber;
        avatar.transform.position = radio.transform.position + Vector3.right * distance;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>
    /// Only the buffered state messages count; other buffered or sent RPCs are left out.
    /// </summary>
    static Rpc[] States => PhotonNetwork.Buffered.Where(rpc => rpc.Method == "IxviZoState").ToArray();

    [Fact]
    public void TheMasterAppliesAnotherPlayersEFromWithinFiveMetresAndPublishesOneState()
    {
        var radio = World.Level("", Master.ActorNumber);
        // At 4.9 m the visitor is within the five-metre reach, so the toggle is applied and one
        // state is buffered with first fields (2, true).
        var visitor = Visitor(radio, 4.9f);
        radio.photonView.Receive(Other, "IxviZoAction", RadioPlayback.Toggle);
        Assert.True(radio.Speaker().isPlaying);
        var state = Assert.Single(States);
        Assert.Equal((2, true), ((int)state.Parameters[0], (bool)state.Parameters[1]));

        // At 6 m the same request is ignored: the radio keeps playing and the buffer still holds
        // the same single state.
        visitor.transform.position = radio.transform.position + Vector3.right * 6;
        radio.photonView.Receive(Other, "IxviZoAction", RadioPlayback.Toggle);
        Assert.True(radio.Speaker().isPlaying);
        Assert.Same(state, Assert.Single(States));
    }

    [Fact]
    public void AClientPlaysTheMastersStateAtTheRoomTimeAndSendsItsEToTheMaster()
    {
        var radio = World.Level("", Other.ActorNumber);
        Assert.Contains(PhotonNetwork.Sent, rpc => rpc.Method == "IxviZoRequestState" && Equals(rpc.Target, RpcTarget.MasterClient));
        // Starting 1.5 s before the room time puts playback at 1.5 s, and level 6 gives volume
        // 0.6^1.55.
        radio.photonView.Receive(Master, "IxviZoState", 5, true, 6, "two.wav", PhotonNetwork.Time - 1.5, 0, Vector3.zero, Quaternion.identity);
        Assert.Equal("two", radio.Speaker().clip.name);
        Assert.Equal(1.5f, radio.Speaker().time, 3);
        Assert.Equal(Mathf.Pow(0.6f, 1.55f), radio.Speaker().volume, 4);

        // A state from a player who is not the master is ignored, as is the master's state whose
        // first field is lower than the 5 already applied.
        radio.photonView.Receive(new Player(3), "IxviZoState", 9, false, 6, "two.wav", 0d, 0, Vector3.zero, Quaternion.identity);
        radio.photonView.Receive(Master, "IxviZoState", 4, false, 6, "two.wav", 0d, 0, Vector3.zero, Quaternion.identity);
        Assert.True(radio.Speaker().isPlaying);

        // A client's E is sent to the master rather than applied locally, so the radio keeps
        // playing.
        World.SwitchOn(radio);
        Assert.True(radio.Speaker().isPlaying);
        Assert.Contains(PhotonNetwork.Sent, rpc => rpc.Method == "IxviZoAction" && Equals(rpc.Target, RpcTarget.MasterClient));
    }

    [Fact]
    public void ANewLocalMasterRepublishesTheState()
    {
        var radio = World.Level("", Other.ActorNumber);
        Assert.Empty(States);
        // Before the switch nothing is buffered; becoming master publishes one state for this
        // radio's view.
        PhotonNetwork.SwitchMaster(PhotonNetwork.LocalPlayer);
        Assert.Equal(radio.photonView.ViewID, Assert.Single(States).ViewID);
    }

    [Fact]
    public void AVolumeChangeRequestedByAnotherPlayerIsShownToThatPlayerAlone()
    {
        var radio = World.Level("", Master.ActorNumber);
        World.SwitchOn(radio);
        Visitor(radio, 2);
        // Louder from the visitor goes from 3 to 4; the answer is sent to that player only, so no
        // "[UI]" line appears here though the volume changes.
        radio.photonView.Receive(Other, "IxviZoAction", RadioPlayback.Louder);

        var answer = Assert.Single(PhotonNetwork.Sent, rpc => rpc.Method == "IxviZoVolume");
        Assert.Equal((Other, 4), (answer.Target, (int)answer.Parameters[0]));
        Assert.DoesNotContain("[UI]", World.Output.ToString());
        Assert.Equal(Mathf.Pow(0.4f, 1.55f), radio.Speaker().volume, 4);
    }
}
