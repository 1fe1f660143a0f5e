namespace MultiMediaCenter
{
    /// <summary>
    /// The external players that videos and DVDs can be handed to; Config.xml stores the name.
    /// </summary>
    public enum ExternalVideoPlayer
    {
        MediaPlayerClassic,
        PowerDvd,
        VlcPlayer,
        WindowsMediaPlayer,
        ZoomPlayer
    }
}
