// Part of the WPFMediaKit stand-in (see DvdPlayerElement.cs): the state a player is in.
namespace WPFMediaKit.DirectShow.MediaPlayers
{
    public enum PlayerState
    {
        Stopped,
        Playing,
        Paused
    }
}
