// Stand-in for WPFMediaKit's MediaUriElement (a DirectShow renderer, not rebuilt here): it hands
// playback on to WPF's own MediaElement and gives positions in DirectShow's 100-nanosecond units.
using System.Windows.Controls;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// Plays a file or URL given as Source; Play, Pause, Stop, Close, Volume and the MediaOpened
    /// and MediaEnded events are MediaElement's own.
    /// </summary>
    public class MediaUriElement : MediaElement
    {
        public MediaUriElement()
        {
            // The pages start and stop playback themselves.
            this.LoadedBehavior = MediaState.Manual;
            this.UnloadedBehavior = MediaState.Manual;
        }

        /// <summary>
        /// The playing position in 100-nanosecond units, which are TimeSpan ticks.
        /// </summary>
        public long MediaPosition
        {
            get { return this.Position.Ticks; }
            set { this.Position = new System.TimeSpan(value); }
        }

        /// <summary>
        /// The length of the opened media in 100-nanosecond units, or 0 while it is unknown.
        /// </summary>
        public long MediaDuration
        {
            get { return this.NaturalDuration.HasTimeSpan ? this.NaturalDuration.TimeSpan.Ticks : 0; }
        }
    }
}
