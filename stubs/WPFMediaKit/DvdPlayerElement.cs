// Stand-in for WPFMediaKit's DvdPlayerElement (a DirectShow DVD navigator and renderer, not
// rebuilt here): a plain element that keeps the player's state, volume and chapter number.
using System.Windows;
using WPFMediaKit.DirectShow.MediaPlayers;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// Starts playing the disc when loaded; the DVD page drives it with the remote's buttons.
    /// </summary>
    public class DvdPlayerElement : FrameworkElement
    {
        public DvdPlayerElement()
        {
            this.Volume = 1;
            this.Loaded += (sender, e) => this.Play();
        }

        public double Volume { get; set; }

        public int Chapter { get; private set; }

        public PlayerState State { get; private set; }

        public void Play()
        {
            this.State = PlayerState.Playing;
        }

        public void Pause()
        {
            this.State = PlayerState.Paused;
        }

        public void Stop()
        {
            this.State = PlayerState.Stopped;
            this.Chapter = 0;
        }

        public void PlayNextChapter()
        {
            this.Chapter++;
            this.Play();
        }

        public void PlayPreviousChapter()
        {
            if (this.Chapter > 0)
                this.Chapter--;
            this.Play();
        }
    }
}
