namespace MultiMediaCenter
{
    /// <summary>
    /// The pages that StateNavigator shows and records in its history.
    /// </summary>
    public enum MmcPage
    {
        MainMenu,
        Configuration,
        Photos,
        Movies,
        Dvd,
        YouTube,
        Music,
        Keyboard,
        Streaming,
        Screensaver,
        MovieMetaInformation,
        VideoPlayer,
        StreamPlayer
    }
}
