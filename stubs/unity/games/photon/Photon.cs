// Stand-in for Photon's PhotonUnityNetworking.dll in R.E.P.O.: the room that the runner reads.
namespace Photon.Realtime
{
    public class Room
    {
        public bool IsVisible { get; set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Room CurrentRoom { get; set; }
    }
}
