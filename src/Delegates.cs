namespace MultiMediaCenter
{
    /// <summary>
    /// Called by the video player when the video ends, with true returned to play it again, and
    /// when the user leaves; positions are in milliseconds and the track number is zero-based.
    /// </summary>
    public delegate bool DelegateVideoEndedCallback(double position, double total, int trackNumber);

    /// <summary>
    /// Called after the movie meta information page has saved an edit.
    /// </summary>
    public delegate void DelegateMovieItemEdited();
}
