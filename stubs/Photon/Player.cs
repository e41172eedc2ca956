// Stand-in for Photon Realtime's player: an actor number in the stand-in room.
namespace Photon.Realtime;

public sealed class Player(int actorNumber)
{
    public int ActorNumber => actorNumber;
    public bool IsLocal => actorNumber == Pun.PhotonNetwork.LocalPlayer.ActorNumber;
}
