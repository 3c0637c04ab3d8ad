// Stand-in for Photon Realtime's players.
namespace Photon.Realtime;

public sealed class Player
{
    internal Player(int actorNumber) => ActorNumber = actorNumber;

    public int ActorNumber { get; }
}
