/*
 * Plays a single audio or video stream in a MediaElement and drives it from remote-control
 * buttons. Start chooses how to read the address by its extension. A .pls or .asx playlist is
 * downloaded and parsed for its first entry, and anything else is played directly; both paths end
 * in PlayUrl. Only after that does Start subscribe Remote_ButtonPressed, so a download or parse
 * failure throws before any button is handled. Every button action except Back and Clear is gated
 * by IsMediaLoaded, and ShowTitle is shared by stream titles and volume feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using MultiMediaCenter.RemoteControl;
using System.IO;
using System.Windows.Resources;
using System.Xml;

namespace MultiMediaCenter
{
  /// <summary>
  /// Interaction logic for PageStreamPlayer.xaml
  /// </summary>
  public partial class PageStreamPlayer : Page 
  {
    /// <summary>
    /// Set by Pause and Stop and cleared only by Play, so Space after Stop calls Play.
    /// </summary>
    bool _isPaused;

    List<string> _playlist;
    int _playlistIndex;

    /// <summary>
    /// Constructor
    /// </summary>
    public PageStreamPlayer()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Expects a non-null url. The extension test ignores case, so "LIST.PLS" is also treated as a
    /// playlist.
    /// </summary>
    public void Start(string url)
    {
      if (url.EndsWith(".pls", StringComparison.InvariantCultureIgnoreCase))
      {
        LoadPls(url);
      }
      else if (url.EndsWith(".asx", StringComparison.InvariantCultureIgnoreCase))
      {
        LoadAsx(url);
      }
      else
      {
        PlayUrl(url);
      }

      // Reached only when loading did not throw. An .asx or .pls with no usable entry still
      // subscribes, leaving a page with nothing loaded on which only Back and Clear have any
      // effect.
      StateNavigator.AddRemoteButtonPressedEvent(Remote_ButtonPressed);
    }

    private void LoadAsx(string url)
    {
      string xmlContent = Utility.LoadUrlAsText(url);

      XmlDocument doc = new XmlDocument();
      // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
      // downloaded document. Malformed XML still throws an XmlException out of Start.
      doc.XmlResolver = null;
      doc.LoadXml(xmlContent);

      // A bare name in SelectSingleNode is a relative, case-sensitive XPath, so only direct
      // children of the root are searched; hence the three spellings. Only the first entry is
      // used.
      var mediaContent = doc.DocumentElement.SelectSingleNode("Entry");
      if (mediaContent == null) mediaContent = doc.DocumentElement.SelectSingleNode("ENTRY");
      if (mediaContent == null) mediaContent = doc.DocumentElement.SelectSingleNode("entry");

      if (mediaContent != null)
      {
        string title = "", mediaUrl = "";
        if (mediaContent.SelectSingleNode("Title") != null) title = mediaContent.SelectSingleNode("Title").InnerText;
        else if (mediaContent.SelectSingleNode("TITLE") != null) title = mediaContent.SelectSingleNode("TITLE").InnerText;
        else if (mediaContent.SelectSingleNode("title") != null) title = mediaContent.SelectSingleNode("title").InnerText;

        XmlNode refContent = mediaContent.SelectSingleNode("Ref");
        if (refContent == null) refContent = mediaContent.SelectSingleNode("REF");
        if (refContent == null) refContent = mediaContent.SelectSingleNode("ref");

        // The href attribute is tried in three spellings in turn. With no Ref element or no href,
        // mediaUrl stays empty and nothing is played or shown.
        if (refContent != null && refContent.Attributes.GetNamedItem("href") != null)
        {
          mediaUrl = refContent.Attributes.GetNamedItem("href").InnerText;
        }
        else if (refContent != null && refContent.Attributes.GetNamedItem("HREF") != null)
        {
          mediaUrl = refContent.Attributes.GetNamedItem("HREF").InnerText;
        }
        else if (refContent != null && refContent.Attributes.GetNamedItem("Href") != null)
        {
          mediaUrl = refContent.Attributes.GetNamedItem("Href").InnerText;
        }

        if (!string.IsNullOrEmpty(mediaUrl))
        {
          if (!string.IsNullOrEmpty(title))
          {
            ShowTitle(title);
          }

          PlayUrl(mediaUrl);

        }
      }
    }

    private void PlayUrl(string link)
    {
      // new Uri throws UriFormatException for a relative or malformed address, and that propagates
      // out of Start. Play is requested at once, but IsMediaLoaded turns true only after the
      // element has opened the media.
      MediaElementStreamPlayer.Source = new Uri(link);
      MediaElementStreamPlayer.Play();

    }

    private void LoadPls(string url)
    {
      string plsContent = Utility.LoadUrlAsText(url);

      // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
      // endings alike.
      string[] lines = plsContent.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      string mediaUrl = "";
      string title = "";
      foreach (var line in lines)
      {
        if (string.IsNullOrEmpty(mediaUrl) && line.StartsWith("File") && line.Contains("="))
        {
          mediaUrl = line.Substring(line.IndexOf("=") + 1);
        }
        if (string.IsNullOrEmpty(title) && line.StartsWith("Title") && line.Contains("="))
        {
          title = line.Substring(line.IndexOf("=") + 1);
        }
      }
      if (!string.IsNullOrEmpty(mediaUrl))
      {
        if (!string.IsNullOrEmpty(title))
        {
          ShowTitle(title);
        }

        PlayUrl(mediaUrl);

      }

    }

    bool IsMediaLoaded
    {
      get
      {
        // Both flags stay false until the element has opened the media, so every handler that
        // checks this ignores buttons while a stream is still connecting.
        return MediaElementStreamPlayer.HasAudio || MediaElementStreamPlayer.HasVideo;
      }
    }

    private void Remote_ButtonPressed(object sender, RemoteControlEventArgs e)
    {
      // Back and Clear are not gated by IsMediaLoaded, so they leave the page even while nothing
      // is playing.
      if (e.Button == MediaCenterButton.Back || e.Button == MediaCenterButton.Clear)
      {
        StateNavigator.NavigateBack();
        StateNavigator.ResumeAudio();
      }
      else if (e.Button == MediaCenterButton.Pause)
      {
        Pause();
      }
      else if (e.Button == MediaCenterButton.Play)
      {
        Play();
      }
      else if (e.Button == MediaCenterButton.Stop)
      {
        Stop();
      }
      else if (e.Button == MediaCenterButton.VolumeMute)
      {
        Mute();
      }
      else if (e.Button == MediaCenterButton.Space)
      {
        // Space toggles on _isPaused alone. If Pause did nothing because CanPause was false,
        // _isPaused stays false and each Space press tries Pause again.
        if (IsMediaLoaded)
        {
          if (_isPaused)
          {
            Play();
          }
          else
          {
            Pause();
          }
        }
      }
      else if (e.Button == MediaCenterButton.Right || e.Button == MediaCenterButton.FastForward)
      {
        if (IsMediaLoaded)
        {
          // Seeks 5 seconds ahead only if that is still before the end. Duration returns 0 when
          // the length is unknown, so forward seeking never happens then.
          var time = TimeSpan.FromMilliseconds(Position).Add(TimeSpan.FromSeconds(5));

          if (TimeSpan.FromMilliseconds(Duration) > time)
          {
            Position = (long)time.TotalMilliseconds;
          }
        }

      }
      else if (e.Button == MediaCenterButton.Left || e.Button == MediaCenterButton.Rewind)
      {
        if (IsMediaLoaded)
        {
          // Example: at 3 s the target is -2 s, and at exactly 5 s it is 0 s. Neither is above 0,
          // so within the first 5 seconds rewinding does nothing rather than jumping to the start.
          var time = TimeSpan.FromMilliseconds(Position).Add(TimeSpan.FromSeconds(-5));
          if (time.TotalSeconds > 0)
          {
            Position = (long)time.TotalMilliseconds;
          }
        }

      }
      else if (e.Button == MediaCenterButton.VolumeUp || e.Button == MediaCenterButton.Up)
      {
        if (IsMediaLoaded)
        {
          // Volume moves in steps of 0.01 and is clamped to the MediaElement's 0 to 1 range. The
          // new level is flashed as a percentage through ShowTitle.
          if (MediaElementStreamPlayer.Volume + 0.01 < 1) MediaElementStreamPlayer.Volume += 0.01;
          else MediaElementStreamPlayer.Volume = 1;

          ShowTitle("Volume: " + (MediaElementStreamPlayer.Volume * 100).ToString() + "%");
        }
      }
      else if (e.Button == MediaCenterButton.VolumeDown || e.Button == MediaCenterButton.Down)
      {
        if (IsMediaLoaded)
        {
          if (MediaElementStreamPlayer.Volume - 0.01 > 0) MediaElementStreamPlayer.Volume -= 0.01;
          else MediaElementStreamPlayer.Volume = 0;

          ShowTitle("Volume: " + (MediaElementStreamPlayer.Volume * 100).ToString() + "%");
        }
      }
    }

    double Duration
    {
      get
      {
        if (IsMediaLoaded)
        {
          // NaturalDuration has no TimeSpan while it is Automatic, as for media without a known
          // length, so 0 is returned then.
          Duration duration = MediaElementStreamPlayer.NaturalDuration;
          if (duration.HasTimeSpan)
            return duration.TimeSpan.TotalMilliseconds;
        }
        return 0;
      }
    }

    double Position
    {
      get
      {
        if (IsMediaLoaded)
        {
          return MediaElementStreamPlayer.Position.TotalMilliseconds;
        }
        return 0;
      }
      set
      {
        if (IsMediaLoaded)
        {
          MediaElementStreamPlayer.Position = TimeSpan.FromMilliseconds(value);
        }
      }
    }

    private void ShowTitle(string title)
    {
      LabelTitle.Content = title;

      // Fades the label in from 0 to 0.8 over one second. Each call restarts from 0, so a new
      // title replaces one still showing.
      DoubleAnimation daFadeIn = new DoubleAnimation(0, 0.8, TimeSpan.FromSeconds(1));
      daFadeIn.Completed += ShowTitle_Completed;

      LabelTitle.BeginAnimation(UIElement.OpacityProperty, daFadeIn);
    }

    void ShowTitle_Completed(object sender, EventArgs e)
    {
      // With only a target value, this fades from the current 0.8 down to 0 over 2.5 seconds,
      // replacing the fade-in on the same property.
      DoubleAnimation daFadeOut = new DoubleAnimation(0, TimeSpan.FromSeconds(2.5));
      LabelTitle.BeginAnimation(UIElement.OpacityProperty, daFadeOut);
    }

    private void Mute()
    {
      if (IsMediaLoaded)
      {
        // Keeps no earlier level, so VolumeUp climbs back from 0 in steps of 0.01.
        MediaElementStreamPlayer.Volume = 0;
      }
    }

    private void Stop()
    {
      if (IsMediaLoaded)
      {
        MediaElementStreamPlayer.Stop();
        // A stopped stream counts as paused, so Space plays it again.
        _isPaused = true;
      }
    }

    private void Play()
    {
      if (IsMediaLoaded)
      {
        MediaElementStreamPlayer.Play();
        _isPaused = false;
      }
    }

    private void Pause()
    {
      if (IsMediaLoaded)
      {
        // A stream that cannot be paused keeps playing, and _isPaused is left as it was.
        if (MediaElementStreamPlayer.CanPause)
        {
          MediaElementStreamPlayer.Pause();
          _isPaused = true;
        }
      }
    }
  }
}
