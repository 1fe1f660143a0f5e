namespace MultiMediaCenter
{
    /// <summary>
    /// The effect between two photos. None and Random must stay the first two: a random draw
    /// picks among the names after them.
    /// </summary>
    public enum PhotoConfigurationTransition
    {
        None,
        Random,
        Blitz,
        Fade,
        FadeLeft,
        FadeRight,
        FadeUp,
        FadeDown,
        ScrollLeft,
        ScrollRight,
        ScrollUp,
        ScrollDown,
        ScrollLeftOrRight
    }
}
