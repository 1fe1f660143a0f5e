/*
 * Plays a single video or a playlist of videos in a WPF page through a DirectShow-based media
 * element, and handles remote-control keys, mouse clicks and a context menu for seeking, volume,
 * track changes and subtitle choice. A caller sets MediaFileName or Playlist, then calls Start,
 * which loads the source, attaches the media and remote handlers and begins playback.
 * EndVideoPlayer undoes all of that, reports the end position through the callback and navigates
 * back. Three WinForms timers read and write the same page state: one draws the current subtitle
 * line every 100 ms, one hides the bottom controls after inactivity, and one hides the volume
 * slider once the pointer leaves it. Positions are kept in milliseconds and converted to
 * DirectShow units only where mediaPlayer is read or written.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Documents;
using MultiMediaCenter.RemoteControl;
using System.Globalization;
using MultiMediaCenter;
using WPFMediaKit.DirectShow.Controls;

namespace MultiMediaCenter
{
    public partial class PageVideoPlayer : Page
    {
        /// <summary>
        /// Number of one-second control-timer ticks without activity before the bottom controls may
        /// slide out; ControlsTimer_Tick compares the counter against it.
        /// </summary>
        const int HideControlsAfterSeconds = 4;
        /// <summary>
        /// Converts between DirectShow's 100-nanosecond units and milliseconds: 50,000,000 units
        /// divided by 10000 gives 5000 ms.
        /// </summary>
        const int DirectShowUnitToMillisecs = 10000;

        /// <summary>
        /// Start position in milliseconds. It is applied once by mediaPlayer_MediaOpened after the
        /// source opens, and only when Start received a value above zero.
        /// </summary>
        public double ResumePosition { get; set; }

        private string _mediaFileName;

        /// <summary>
        /// Tracks pause state itself rather than asking the player. It is set by Pause and Stop,
        /// cleared by Play and Start, and read by the Space toggle.
        /// </summary>
        private bool _isPaused;

        private List<MovieItem> _playlist;

        /// <summary>
        /// Index into _playlist of the current track. It is meaningful only while _playlist is not
        /// null, and EndVideoPlayer resets it to 0.
        /// </summary>
        private int _playlistIndex;
        public int PlaylistIndex { get { return _playlistIndex; } }

        /// <summary>
        /// Notified by EndVideoPlayer with position, duration and track index. On a natural end its
        /// boolean result decides whether playback restarts.
        /// </summary>
        private DelegateVideoEndedCallback _delegateVideoEndedCallback;

        /// <summary>
        /// Subtitle set for the current file, or null when none was found or the source is a URL.
        /// Every subtitle path checks it first.
        /// </summary>
        private Subtitle _subtitle;
        /// <summary>
        /// Next or current line that SubtitleTimer_Tick waits for. Null means the tick asks
        /// _subtitle again using the current position.
        /// </summary>
        private SubtitleLine _subtitleLine;

        /// <summary>
        /// Polls the playback position every 100 ms to show or clear subtitle text. It is started
        /// by LoadSubtitleVia and stopped by EndVideoPlayer.
        /// </summary>
        private System.Windows.Forms.Timer _subtitleTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Volume saved when muting. A non-null value means muted; Mute restores it and sets it
        /// back to null, and the volume icon handlers choose the mute style from it.
        /// </summary>
        private double? _muteVolume = null;

        private RemoteControlDevice _remote = new RemoteControlDevice();

        /// <summary>
        /// Exists only while the volume slider is shown. ShowVolumeSlider creates it and
        /// HideVolumeSlider stops it and sets it to null.
        /// </summary>
        private Forms.Timer _sliderTimer;
        /// <summary>
        /// Non-null while the bottom controls are shown or sliding out. GridWMP_MouseMove and
        /// ShowControls use null to mean the controls are hidden.
        /// </summary>
        private Forms.Timer _controlsTimer;
        /// <summary>
        /// Seconds since the last activity, counted by ControlsTimer_Tick. ShowControls resets it
        /// to 1 so any key or move keeps the controls up.
        /// </summary>
        private int _controlsShownForSeconds = 0;

        /// <summary>
        /// Baseline pointer position for detecting a large mouse move. The value (0,0) means no
        /// baseline is recorded, so a pointer exactly at the origin is read the same way.
        /// </summary>
        private Point _lastMousePosition = new Point(0, 0);

        public string MediaFileName
        {
            get { return _mediaFileName; }
            set { _mediaFileName = value; }
        }

        /// <summary>
        /// The file playing now: the playlist's current track, or MediaFileName without a playlist.
        /// </summary>
        private string PlayingFileName
        {
            get { return _playlist == null ? _mediaFileName : _playlist[_playlistIndex].FileName; }
        }

        public List<MovieItem> Playlist
        {
            get { return _playlist; }
            set { _playlist = value; }
        }

        /// <summary>
        /// Called after a screenshot is saved. The sender is the jpg path and the playing file
        /// joined by "?", and the event args are null.
        /// </summary>
        public EventHandler SaveScreenCapHandler { get; set; }

        public PageVideoPlayer()
        {
            // Controls start hidden; ShowControls makes them appear on mouse movement, seeks or
            // the timer path.
            InitializeComponent();

            GridControls.Visibility = Visibility.Hidden;

            // A left click on the video acts like the Space key and toggles between play and
            // pause.
            mediaPlayer.MouseLeftButtonDown += new MouseButtonEventHandler(MediaPlayer_MouseLeftButtonDown);

            mediaPlayer.Volume = 0.8;

            _subtitleTimer.Tick += new EventHandler(SubtitleTimer_Tick);
            // A 100 ms interval means subtitle changes show up at most about a tenth of a second
            // late.
            _subtitleTimer.Interval = 100;

            GridWMP.MouseMove += new MouseEventHandler(GridWMP_MouseMove);
        }

        /// <summary>
        /// Shows the controls only after a large pointer move, so small jitter over the video does
        /// not bring them up.
        /// </summary>
        void GridWMP_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored while the controls are up or still sliding out, because
            // _controlsTimer is non-null during that time.
            if (_controlsTimer == null)
            {
                Point pos = e.GetPosition(GridWMP);
                // The first move after Start or HideControls only records the baseline. Later
                // moves count only when they are more than 130 px horizontally or 100 px
                // vertically from that baseline.
                if (_lastMousePosition.X == 0 && _lastMousePosition.Y == 0)
                {
                    _lastMousePosition = pos;
                }
                else if (Math.Abs(pos.X - _lastMousePosition.X) > 130 || Math.Abs(pos.Y - _lastMousePosition.Y) > 100)
                {
                    ShowControls();
                }
            }
        }

        #region Subtitle

        /// <summary>
        /// Keeps the subtitle panel in step with playback. StackPanelSubtitle.Tag holds the text
        /// currently shown, so the panel is rebuilt only when the text changes.
        /// </summary>
        void SubtitleTimer_Tick(object sender, EventArgs e)
        {
            if (_subtitle != null)
            {
                // Position is already in milliseconds, the same unit as the line's From and To
                // bounds.
                long millisecs = (long)this.Position;

                if (_subtitleLine == null)
                {
                    // With no pending line, asks the subtitle set for one relative to the current
                    // position.
                    _subtitleLine = _subtitle.GetNext(millisecs);
                }

                // Shows the line only while the position lies inside its inclusive From..To
                // window; a line from 1000 to 3500 is shown at 1000 and at 3500.
                if (_subtitleLine != null && _subtitleLine.From <= millisecs && _subtitleLine.To >= millisecs)
                {
                    // Tag must not be null here; Start sets it to an empty string before playback
                    // begins.
                    if (_subtitleLine.Text != StackPanelSubtitle.Tag.ToString())
                    {
                        StackPanelSubtitle.Tag = _subtitleLine.Text;
                        StackPanelSubtitle.Children.Clear();

                        // Plain lines get a styled Label built here. Lines with prepared formatted
                        // content are added as they are.
                        if (_subtitleLine.FormattedText == null)
                        {
                            Label l = new Label();
                            l.Style = (Style)this.FindResource("SubtitleLabel");
                            StateNavigator.Configuration.ApplySubtitleLabelStyle(l);
                            l.Content = _subtitleLine.Text;
                            StackPanelSubtitle.Children.Add(l);
                        }
                        else
                        {
                            StackPanelSubtitle.Children.Add(_subtitleLine.FormattedText);
                        }
                    }
                }
                else
                {
                    // Outside a line's window the panel is cleared once, and the empty Tag stops
                    // this from repeating on later ticks.
                    if (StackPanelSubtitle.Tag.ToString().Length > 0)
                    {
                        StackPanelSubtitle.Children.Clear();
                        StackPanelSubtitle.Tag = string.Empty;
                    }

                    // Advances only when the position has passed the line's end. Before its start,
                    // the same line is kept and waited for.
                    if (_subtitleLine != null && _subtitleLine.To < millisecs)
                    {
                        _subtitleLine = _subtitle.GetNext();
                    }
                }
            }
        }

        #endregion

        void MediaPlayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Remote_ButtonPressed(sender, new RemoteControlEventArgs(MediaCenterButton.Space, RemoteControl.InputDevice.Key));
        }

        /// <summary>
        /// Renders the given visual into a 96-dpi bitmap sized to mediaPlayer's on-screen size, or
        /// 800x600 when that size is not known yet.
        /// </summary>
        BitmapSource CaptureScreen(Visual target)
        {
            int width = 800; int height = 600;
            if (this.mediaPlayer.ActualWidth > 0 && this.mediaPlayer.ActualHeight > 0)
            {
                width = (int)this.mediaPlayer.ActualWidth; height = (int)this.mediaPlayer.ActualHeight;
            }

            // The brush is drawn at the origin with the target's own bounds size, so anything
            // beyond the bitmap's width or height is cut off.
            var bounds = VisualTreeHelper.GetDescendantBounds(target);
            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext ctx = dv.RenderOpen())
            {
                VisualBrush vb = new VisualBrush(target);
                ctx.DrawRectangle(vb, null, new Rect(new Point(), bounds.Size));
            }
            rtb.Render(dv);
            return rtb;
        }

        /// <summary>
        /// Saves the current frame as a jpg next to the playing file and reports it through
        /// SaveScreenCapHandler. Any exception while writing is ignored.
        /// </summary>
        private void SaveScreenShot()
        {
            // Subtitles are hidden for the capture and shown again at the end, which still runs
            // when saving throws because the catch swallows it.
            StackPanelSubtitle.Visibility = Visibility.Hidden;
            BitmapSource bmp = CaptureScreen(mediaPlayer);
            string fileName = string.Empty;

            if (_playlist == null)
            {
                fileName = _mediaFileName;
            }
            else
            {
                fileName = _playlist[_playlistIndex].FileName;
            }

            // Replaces the extension: "C:\v\movie.avi" becomes "C:\v\movie.jpg". A file without an
            // extension just gets ".jpg" added.
            fileName = fileName.Substring(0, fileName.Length - Path.GetExtension(fileName).Length);
            fileName = fileName + ".jpg";

            JpegBitmapEncoder jpegEncoder = new JpegBitmapEncoder();

            try
            {
                // An existing screenshot with the same name is deleted first and replaced by the
                // new one.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                jpegEncoder.Frames.Add(BitmapFrame.Create(bmp));

                using (Stream stm = File.Create(fileName))
                {
                    jpegEncoder.Save(stm);
                }

                if (SaveScreenCapHandler != null)
                {
                    SaveScreenCapHandler(fileName + "?" + PlayingFileName, null);
                }
            }
            catch (Exception) { }

            StackPanelSubtitle.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Updates the progress bar and the time label from Position and Duration. When nothing is
        /// loaded or the duration is 0, both are cleared, which also avoids dividing by zero.
        /// </summary>
        private void ShowPositionInformation()
        {
            double total = this.Duration;

            if (mediaPlayer.IsLoaded && total > 0)
            {
                double current = Position;

                // Example: current 30000 ms of total 120000 ms gives 25%, so a 400 px background
                // gives a 100 px bar.
                double percentage = (current * 100) / total;

                RectangleProgressBar.Width = ((percentage * RectangleProgressBG.ActualWidth / 100));

                LabelTime.Content = string.Format("{0} / {1}", Utility.MillisecondsToDisplayString(current), Utility.MillisecondsToDisplayString(total));
            }
            else
            {
                RectangleProgressBar.Width = 0;
                LabelTime.Content = string.Empty;
            }
        }

        /// <summary>
        /// Media length in milliseconds, or 0 when the player is not loaded.
        /// </summary>
        private double Duration
        {
            get
            {
                if (mediaPlayer.IsLoaded)
                {
                    return (mediaPlayer.MediaDuration / DirectShowUnitToMillisecs);
                }

                return 0;
            }
        }

        /// <summary>
        /// Playback position in milliseconds. Reading and writing do nothing useful while the
        /// player is not loaded: reads return 0 and writes are skipped.
        /// </summary>
        private double Position
        {
            get
            {
                if (mediaPlayer.IsLoaded)
                {
                    return (mediaPlayer.MediaPosition / DirectShowUnitToMillisecs);
                }

                return 0;
            }
            set
            {
                if (mediaPlayer.IsLoaded)
                {
                    // The value is cast to long before it is multiplied, so fractions of a
                    // millisecond are dropped; 1234.9 ms becomes 12,340,000 units.
                    mediaPlayer.MediaPosition = (long)value * (DirectShowUnitToMillisecs);
                }
            }
        }

        /// <summary>
        /// Natural end of media; passing true lets EndVideoPlayer move on to the next playlist
        /// track or ask the callback whether to restart.
        /// </summary>
        void WMP_MediaEnded(object sender, RoutedEventArgs e)
        {
            EndVideoPlayer(true);
        }

        /// <summary>
        /// Plays without a resume track or end callback. With a null callback, EndVideoPlayer skips
        /// all callback logic.
        /// </summary>
        public void Start(string title, double resumePosition)
        {
            Start(title, resumePosition, 0, null);
        }

        /// <summary>
        /// Prepares and starts playback. Playlist or MediaFileName must be set before this call,
        /// and resumeTrackNumber picks the starting playlist track.
        /// </summary>
        public void Start(string title, double resumePosition, int resumeTrackNumber, DelegateVideoEndedCallback delegateVideoEndedCallback)
        {
            // Resetting the baseline means the first mouse move after start only records a
            // position instead of showing the controls.
            _lastMousePosition = new Point(0, 0);

            // Tag is set to an empty string so SubtitleTimer_Tick can call ToString on it safely.
            StackPanelSubtitle.Tag = string.Empty;
            StackPanelSubtitle.Children.Clear();
            mediaPlayer.MediaPosition = 0;

            ShowTitle(title);

            _delegateVideoEndedCallback = delegateVideoEndedCallback;

            this.ResumePosition = resumePosition;

            // The resume seek has to wait until the new source has opened. mediaPlayer_MediaOpened
            // does it once and then unsubscribes itself.
            if (resumePosition > 0)
            {
                mediaPlayer.MediaOpened += new RoutedEventHandler(mediaPlayer_MediaOpened);
            }

            // Playlist
            if (_playlist != null)
            {
                // An empty playlist ends the player at once, without a natural-end flag, so the
                // callback receives the current position.
                if (_playlist.Count == 0)
                {
                    EndVideoPlayer(false);
                    return;
                }

                _playlistIndex = 0;

                // The resume track is used only if it exists: with 3 tracks, 2 selects the third
                // track, while 3 leaves the index at 0.
                if (_playlist.Count >= resumeTrackNumber + 1)
                {
                    _playlistIndex = resumeTrackNumber;
                }

                // A missing file leaves the source unset, but the rest of Start still runs.
                if (File.Exists(_playlist[_playlistIndex].FileName))
                {
                    mediaPlayer.Source = new Uri(_playlist[_playlistIndex].FileName);
                    LoadSubtitleVia(_playlist[_playlistIndex].FileName);
                }
            }
            else if (Utility.IsUrl(_mediaFileName) || File.Exists(_mediaFileName))
            {
                mediaPlayer.Source = new Uri(_mediaFileName);
                LoadSubtitleVia(_mediaFileName);
            }

            // The cursor stays hidden during playback; ShowControls shows it again and
            // HideControls hides it.
            Mouse.OverrideCursor = Cursors.None;

            _isPaused = false;

            StateNavigator.AddRemoteButtonPressedEvent(Remote_ButtonPressed);

            mediaPlayer.MediaEnded += new RoutedEventHandler(WMP_MediaEnded);

            // Menus are built after LoadSubtitleVia so the subtitle entries match the subtitle set
            // just loaded; each element gets its own menu instance.
            mediaPlayer.ContextMenu = MakeContextMenu();
            this.ContextMenu = MakeContextMenu();

            mediaPlayer.Play();
            // PlayWhenMediaOpened stays attached until EndVideoPlayer removes it, so Play is called
            // again every time a new source opens.
            mediaPlayer.MediaOpened += new RoutedEventHandler(PlayWhenMediaOpened);

            // Bottom margin from configuration lifts subtitles above the bottom edge.
            StackPanelSubtitle.Margin = new Thickness(0, 0, 0, StateNavigator.Configuration.Video.SubtitleMarginBottom);

            ImagePause.Style = (Style)this.FindResource("ImageVideoPause");
            ImageStop.Style = (Style)this.FindResource("ImageVideoStop");
            ImagePlay.Style = (Style)this.FindResource("ImageVideoPlay");
            ImageVolume.Style = (Style)this.FindResource("ImageVideoVolume");
            ImageClose.Style = (Style)this.FindResource("ImageVideoClose");
        }

        /// <summary>
        /// Builds the right-click menu: screenshot, subtitle choices when a subtitle set exists,
        /// then main menu, minimize and exit.
        /// </summary>
        private System.Windows.Controls.ContextMenu MakeContextMenu()
        {
            System.Windows.Controls.ContextMenu menu = Utility.GetContextMenu();

            MenuItem mi = Utility.MakeMenuItem("Save screen cap");
            mi.Click += delegate
            {
                SaveScreenShot();
            };
            menu.Items.Add(mi);

            Utility.ContextMenuAddSpacer(menu);

            // Subtitle entries are listed in the same order that the digit keys use: the default
            // file first, then each available language, then "No subtitles".
            if (_subtitle != null)
            {
                if (!string.IsNullOrEmpty(_subtitle.DefaultSubtitleFileName))
                {
                    string fileName = System.IO.Path.GetFileName(_subtitle.DefaultSubtitleFileName);

                    mi = Utility.MakeMenuItem("Use subtitle " + fileName);
                    mi.Click += delegate
                    {
                        UseSubtitle(_subtitle.DefaultSubtitleFileName);
                    };
                    menu.Items.Add(mi);
                }

                // The loop variable is captured by each click delegate. Each iteration of a C#
                // foreach has its own variable, so every item keeps its own language.
                foreach (System.Globalization.CultureInfo ci in _subtitle.AvailableSubtitles)
                {
                    mi = Utility.MakeMenuItem("Use " + ci.EnglishName + " subtitle");
                    mi.Click += delegate
                    {
                        UseSubtitle(ci.TwoLetterISOLanguageName);
                    };
                    menu.Items.Add(mi);

                }

                mi = Utility.MakeMenuItem("No subtitles");
                mi.Click += delegate
                {
                    UseSubtitle(null);
                };

                menu.Items.Add(mi);

                Utility.ContextMenuAddSpacer(menu);
            }

            mi = Utility.MakeMenuItem("Main menu");
            mi.Click += delegate
            {
                // The player is torn down first, which navigates back, and then the main menu is
                // opened.
                EndVideoPlayer(false);
                StateNavigator.Navigate(MmcPage.MainMenu);
            };
            menu.Items.Add(mi);

            mi = Utility.MakeMenuItem("Minimize");
            mi.Click += delegate
            {
                StateNavigator.Minimize();
            };
            menu.Items.Add(mi);

            mi = Utility.MakeMenuItem("Exit");
            mi.Click += delegate
            {
                StateNavigator.Exit();
            };
            menu.Items.Add(mi);

            return menu;
        }

        /// <summary>
        /// Switches the active subtitle. Null clears the lines, a two-character value is read as a
        /// language code for a sibling .srt file, and anything else is read as a file path. The
        /// caller must make sure _subtitle is not null.
        /// </summary>
        private void UseSubtitle(string fileName)
        {
            if (fileName == null)
            {
                // Clearing the lines keeps the _subtitle object, so the menu and digit keys can
                // switch subtitles back on later.
                _subtitle.Lines.Clear();
                _subtitleLine = null;
            }
            else
            {
                if (fileName.Length == 2)
                {
                    string srtFile = GetSubtitleNameFromTwoLetterIsoLanguageName(fileName);

                    // If the language file does not exist, the current subtitles stay as they are.
                    if (File.Exists(srtFile))
                    {
                        _subtitle.LoadSubRip(srtFile, (Style)this.FindResource("SubtitleLabel"));
                        // After new lines are loaded, the pending line is picked again for the
                        // current position so the display matches the playback time.
                        AdjustSubtitlesAfterSeek();
                    }
                }
                else if (File.Exists(fileName))
                {
                    _subtitle.LoadSubRip(fileName, (Style)this.FindResource("SubtitleLabel"));
                    AdjustSubtitlesAfterSeek();
                }
            }
        }

        /// <summary>
        /// Example: playing "C:\v\movie.mkv" with "en" gives "C:\v\movie.en.srt".
        /// </summary>
        private string GetSubtitleNameFromTwoLetterIsoLanguageName(string twoLetterIsoLanguageName)
        {
            string baseName = this.PlayingFileName.Substring(0, this.PlayingFileName.Length - System.IO.Path.GetExtension(this.PlayingFileName).Length);

            string srtFile = baseName + "." + twoLetterIsoLanguageName + ".srt";

            return srtFile;
        }

        #region Subtitle

        /// <summary>
        /// Loads subtitles found for a local file and starts the subtitle timer. URLs are skipped,
        /// and _subtitle keeps its earlier value in that case.
        /// </summary>
        private void LoadSubtitleVia(string mediaFileName)
        {
            if (Utility.IsUrl(mediaFileName) == false)
            {
                // The result replaces any earlier set; a null result turns off subtitle display
                // because every tick checks _subtitle.
                _subtitle = Subtitle.LoadSubtitle(mediaFileName, (Style)this.FindResource("SubtitleLabel"));

                if (_subtitle != null)
                {
                    _subtitleLine = _subtitle.GetFirst();

                    _subtitleTimer.Start();
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts playback whenever a source has finished opening, which also covers track changes
        /// that set Source.
        /// </summary>
        void PlayWhenMediaOpened(object sender, RoutedEventArgs e)
        {
            mediaPlayer.Play();
        }

        /// <summary>
        /// One-time resume seek. It unsubscribes first, which works because delegates to the same
        /// method on the same object compare equal, so later openings do not seek again.
        /// </summary>
        void mediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            mediaPlayer.MediaOpened -= new RoutedEventHandler(mediaPlayer_MediaOpened);

            // Pauses, seeks to ResumePosition, steps back one DirectShow unit and then plays
            // again. The subtitle line is then chosen for the new position.
            mediaPlayer.Pause();
            Position = ResumePosition;
            mediaPlayer.MediaPosition = mediaPlayer.MediaPosition - 1;
            mediaPlayer.Play();

            AdjustSubtitlesAfterSeek();
        }

        /// <summary>
        /// Shows a short message: fades in to 0.8 opacity over 1 second, then da_Completed fades it
        /// out over 2.5 seconds. A new call restarts the fade-in.
        /// </summary>
        private void ShowTitle(string title)
        {
            LabelTitle.Content = title;

            DoubleAnimation da = new DoubleAnimation(0, 0.8, new TimeSpan(0, 0, 0, 1));
            da.Completed += new EventHandler(da_Completed);

            LabelTitle.BeginAnimation(Label.OpacityProperty, da);
        }

        void da_Completed(object sender, EventArgs e)
        {
            // Has only a "to" value, so the fade-out starts from whatever opacity the label has at
            // that moment.
            DoubleAnimation da2 = new DoubleAnimation(0, new TimeSpan(0, 0, 0, 2, 500));
            LabelTitle.BeginAnimation(Label.OpacityProperty, da2);
        }

        /// <summary>
        /// Central command handler for remote buttons, the Space key from clicks on the video, and
        /// keyboard input routed through StateNavigator.
        /// </summary>
        void Remote_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            if (e.Button == MediaCenterButton.Back || e.Button == MediaCenterButton.Clear)
            {
                EndVideoPlayer(false);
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
                if (mediaPlayer.IsLoaded)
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
                // Skips forward 5 seconds only if the result stays before the end. At 118 s of 120
                // s nothing moves, but the controls are still shown.
                if (mediaPlayer.IsLoaded)
                {
                    TimeSpan tsPosition = TimeSpan.FromMilliseconds(Position);
                    TimeSpan tsToAdd = tsPosition.Add(TimeSpan.FromSeconds(5));
                    if (TimeSpan.FromMilliseconds(Duration) > tsToAdd)
                    {
                        Position = (long)tsToAdd.TotalMilliseconds;
                    }

                    ShowControls();
                    this.AdjustSubtitlesAfterSeek();
                }
            }
            else if (e.Button == MediaCenterButton.Left || e.Button == MediaCenterButton.Rewind)
            {
                if (mediaPlayer.IsLoaded)
                {
                    // Skips back 5 seconds only if the result is above 0. At 3 s the position
                    // stays where it is.
                    TimeSpan tsToSubtract = TimeSpan.FromMilliseconds(Position).Add(TimeSpan.FromSeconds(-5));
                    if (tsToSubtract.TotalSeconds > 0)
                    {
                        Position = (long)tsToSubtract.TotalMilliseconds;
                    }

                    ShowControls();
                    this.AdjustSubtitlesAfterSeek();
                }
            }
            else if (e.Button == MediaCenterButton.VolumeUp || e.Button == MediaCenterButton.Up)
            {
                if (mediaPlayer.IsLoaded)
                {
                    // Volume changes in steps of 0.01 and is kept within 0..1; from 0.995 an up
                    // press sets exactly 1.
                    if (mediaPlayer.Volume + 0.01 < 1)
                    {
                        mediaPlayer.Volume += 0.01;
                    }
                    else
                    {
                        mediaPlayer.Volume = 1;
                    }

                    ShowTitle("Volume: " + (mediaPlayer.Volume * 100).ToString() + "%");
                }
            }
            else if (e.Button == MediaCenterButton.VolumeDown || e.Button == MediaCenterButton.Down)
            {
                if (mediaPlayer.IsLoaded)
                {
                    if (mediaPlayer.Volume - 0.01 > 0)
                    {
                        mediaPlayer.Volume -= 0.01;
                    }
                    else
                    {
                        mediaPlayer.Volume = 0;
                    }

                    ShowTitle("Volume: " + (mediaPlayer.Volume * 100).ToString() + "%");
                }
            }
            else if (e.Button == MediaCenterButton.NextTrack)
            {
                // Moves on only when a playlist exists and the current track is not the last one.
                if (mediaPlayer.IsLoaded && _playlist != null && (_playlistIndex < (_playlist.Count - 1)))
                {
                    mediaPlayer.Stop();

                    _playlistIndex++;
                    string file = _playlist[_playlistIndex].FileName;
                    // The index has already advanced, so a missing file leaves the index on the
                    // new track while the old one is stopped.
                    if (File.Exists(file))
                    {
                        mediaPlayer.Source = new Uri(file);
                        mediaPlayer.Play();
                        LoadSubtitleVia(file);

                        ShowTitle("Next track");
                    }
                }
            }
            else if (e.Button == MediaCenterButton.PreviousTrack)
            {
                if (_playlist != null)
                {
                    // The same steps as NextTrack in the other direction; nothing happens on the
                    // first track.
                    if (mediaPlayer.IsLoaded && _playlist != null && _playlistIndex > 0)
                    {
                        mediaPlayer.Stop();

                        _playlistIndex--;
                        string file = _playlist[_playlistIndex].FileName;
                        if (File.Exists(file))
                        {
                            mediaPlayer.Source = new Uri(file);
                            mediaPlayer.Play();
                            LoadSubtitleVia(file);

                            ShowTitle("Previous track");
                        }
                    }
                }
            }
            else if (_subtitle != null)
            {
                if (e.Button == MediaCenterButton.Digit0)
                {
                    // Digit 0 turns subtitles off, and only when lines are currently loaded.
                    if (_subtitle != null && _subtitle.Lines.Count > 0)
                    {
                        UseSubtitle(null);
                        ShowTitle("No subtitles");
                    }
                }
                else if (e.Button == MediaCenterButton.Digit1)
                {
                    // Digit 1 selects the default subtitle file when there is one; otherwise it
                    // selects the first available language.
                    string defaultFileName = _subtitle.DefaultSubtitleFileName;
                    if (defaultFileName != null)
                    {
                        UseSubtitle(defaultFileName);
                        ShowTitle("Use subtitle " + System.IO.Path.GetFileName(defaultFileName));
                    }
                    else if (_subtitle.AvailableSubtitles.Count > 0)
                    {
                        ShowSubtitleNumber(1);
                    }
                }
                else if (e.Button == MediaCenterButton.Digit2)
                {
                    ShowSubtitleNumber(2);
                }
                else if (e.Button == MediaCenterButton.Digit3)
                {
                    ShowSubtitleNumber(3);
                }
                else if (e.Button == MediaCenterButton.Digit4)
                {
                    ShowSubtitleNumber(4);
                }
                else if (e.Button == MediaCenterButton.Digit5)
                {
                    ShowSubtitleNumber(5);
                }
                else if (e.Button == MediaCenterButton.Digit6)
                {
                    ShowSubtitleNumber(6);
                }
                else if (e.Button == MediaCenterButton.Digit7)
                {
                    ShowSubtitleNumber(7);
                }
                else if (e.Button == MediaCenterButton.Digit8)
                {
                    ShowSubtitleNumber(8);
                }
                else if (e.Button == MediaCenterButton.Digit9)
                {
                    ShowSubtitleNumber(9);
                }
            }
        }

        /// <summary>
        /// Maps a digit to a language in AvailableSubtitles. Without a default file, digit n
        /// selects index n-1; with one, digit 1 is the default and digit n selects index n-2.
        /// Example: with a default file, Digit3 selects index 1.
        /// </summary>
        private void ShowSubtitleNumber(int number)
        {
            if (_subtitle != null)
            {
                if (string.IsNullOrEmpty(_subtitle.DefaultSubtitleFileName))
                {
                    number--;
                }
                else
                {
                    number -= 2;
                }

                // Digits beyond the list length do nothing; so does a mapped index of -1 from
                // Digit1, since Digit1 only calls here when there is no default file.
                if (_subtitle.AvailableSubtitles.Count > number)
                {
                    UseSubtitle(_subtitle.AvailableSubtitles[number].TwoLetterISOLanguageName);
                    ShowTitle("Subtitle: " + _subtitle.AvailableSubtitles[number].EnglishName);
                }
            }
        }

        /// <summary>
        /// Picks the subtitle line for the new position after any seek; otherwise the tick would
        /// keep waiting on a line from before the jump.
        /// </summary>
        private void AdjustSubtitlesAfterSeek()
        {
            if (_subtitle != null)
            {
                _subtitleLine = _subtitle.GetNext((long)this.Position);
            }
        }

        private void Stop()
        {
            // Returns to the start before stopping. _isPaused is set so that Play or Space can
            // start again from there.
            mediaPlayer.MediaPosition = 0;
            mediaPlayer.Stop();

            _isPaused = true;

            ShowTitle("Stop");
        }

        /// <summary>
        /// Does nothing unless paused, so the "Play" title appears only on a real change.
        /// </summary>
        private void Play()
        {
            if (_isPaused)
            {
                mediaPlayer.Play();

                _isPaused = false;

                ShowTitle("Play");
            }
        }

        private void Pause()
        {
            if (mediaPlayer.IsLoaded && _isPaused == false)
            {
                mediaPlayer.Pause();

                _isPaused = true;

                ShowTitle("Pause");
            }
        }

        /// <summary>
        /// Toggles mute. Muting stores the current volume in _muteVolume and sets the volume to 0;
        /// unmuting restores it. The slider is synced afterwards either way.
        /// </summary>
        private void Mute()
        {
            if (mediaPlayer.IsLoaded)
            {
                if (_muteVolume != null)
                {
                    ImageVolume.Style = (Style)this.FindResource("ImageVideoVolumeDown");

                    ShowTitle("Mute off");

                    mediaPlayer.Volume = _muteVolume.Value;
                    _muteVolume = null;
                }
                else
                {
                    ImageVolume.Style = (Style)this.FindResource("ImageVideoVolumeMuteDown");

                    ShowTitle("Mute");

                    _muteVolume = mediaPlayer.Volume;
                    mediaPlayer.Volume = 0;
                }

                SliderVolume.Value = mediaPlayer.Volume * 100;
            }
        }

        /// <summary>
        /// Called on natural end (true) or when the user quits (false). It may switch to another
        /// track and return early; otherwise it tears the page down and navigates back.
        /// </summary>
        private void EndVideoPlayer(bool continuePlaylist)
        {
            // The subtitle timer is stopped first; LoadSubtitleVia starts it again only if the
            // next file has subtitles.
            _subtitleTimer.Stop();

            // Playlist
            if (_playlist != null)
            {
                // Advances on a natural end when another track follows. If that file is missing,
                // control falls through to the callback and teardown.
                if (_playlistIndex < (_playlist.Count - 1) && continuePlaylist)
                {
                    // Play next track in playlist
                    mediaPlayer.Stop();

                    _playlistIndex++;
                    string file = _playlist[_playlistIndex].FileName;
                    if (File.Exists(file))
                    {
                        mediaPlayer.Source = new Uri(file);
                        mediaPlayer.Play();

                        LoadSubtitleVia(file);

                        return;
                    }
                }
            }

            // The callback is used only while the player is loaded. On a natural end it receives
            // the duration as the position, and a true result restarts playback.
            if (mediaPlayer.IsLoaded && _delegateVideoEndedCallback != null)
            {
                if (continuePlaylist)
                {
                    bool play = _delegateVideoEndedCallback(this.Duration, this.Duration, _playlistIndex);
                    if (play)
                    {
                        string file;

                        // Playlist
                        if (_playlist != null)
                        {
                            // A restart always begins again from the first playlist track.
                            _playlistIndex = 0; // Use first track in playlist
                            file = _playlist[_playlistIndex].FileName;
                        }
                        else
                        {
                            file = this._mediaFileName;
                        }

                        if (File.Exists(file))
                        {
                            mediaPlayer.Source = new Uri(file);
                            mediaPlayer.Play();

                            LoadSubtitleVia(file);

                            return;
                        }
                    }
                }
                else
                {
                    // A user quit reports the actual stop position, so the caller can resume from
                    // it later.
                    _delegateVideoEndedCallback(this.Position, this.Duration, _playlistIndex);
                }
            }

            // Handlers attached in Start are removed so a later Start does not attach them a
            // second time.
            mediaPlayer.MediaEnded -= new RoutedEventHandler(WMP_MediaEnded);
            mediaPlayer.MediaOpened -= new RoutedEventHandler(this.PlayWhenMediaOpened);

            // The playlist is cleared, so callers must set Playlist again before the next Start.
            _playlist = null;
            _playlistIndex = 0;

            _remote.ButtonPressed -= Remote_ButtonPressed;

            Mouse.OverrideCursor = Cursors.Arrow;

            mediaPlayer.Stop();
            mediaPlayer.Close();

            if (_controlsTimer != null)
            {
                _controlsTimer.Stop();
            }

            _controlsTimer = null;

            GridControls.Visibility = System.Windows.Visibility.Hidden;

            // Both UI timers are stopped and set to null, and their panels are hidden, so the next
            // session starts with controls and slider hidden.
            if (_sliderTimer != null)
            {
                _sliderTimer.Stop();
            }

            _sliderTimer = null;

            GridVolumeSlider.Visibility = System.Windows.Visibility.Hidden;

            _muteVolume = null;

            _playlist = null;

            // Leaves the page and then resumes any audio that StateNavigator manages.
            StateNavigator.NavigateBack();
            StateNavigator.ResumeAudio();
        }
         
        private void PageWMP_Loaded(object sender, RoutedEventArgs e)
        {
            PageWMP.Focus();
        }

        /// <summary>
        /// Shows the controls if hidden by starting a 1-second timer and sliding them in. Every
        /// call restarts the inactivity count at 1.
        /// </summary>
        private void ShowControls()
        {
            if (_controlsTimer == null)
            {
                _controlsTimer = new Forms.Timer();

                AnimateIn();

                _controlsShownForSeconds = 0;

                _controlsTimer.Tick += new EventHandler(ControlsTimer_Tick);
                _controlsTimer.Interval = 1000;
                _controlsTimer.Start();

                Mouse.OverrideCursor = Cursors.Arrow;
            }

            _controlsShownForSeconds = 1;
        }

        /// <summary>
        /// Refreshes the progress display every second. After about four ticks without activity it
        /// hides the controls, but only when the pointer is outside both the controls and the
        /// volume slider.
        /// </summary>
        void ControlsTimer_Tick(object sender, EventArgs e)
        {
            ShowPositionInformation();

            _controlsShownForSeconds++;

            // The counter goes 1, 2, 3, 4, 5, so the check happens on the fourth tick after a
            // reset.
            if (_controlsShownForSeconds > HideControlsAfterSeconds)
            {
                Point pos = Mouse.GetPosition(GridControls);
                if (pos.X > GridControls.ActualWidth ||
                    pos.Y > GridControls.ActualHeight ||
                    pos.X < 0 ||
                    pos.Y < 0)
                {
                    pos = Mouse.GetPosition(GridVolumeSlider);
                    if (pos.X > GridVolumeSlider.ActualWidth ||
                    pos.Y > GridVolumeSlider.ActualHeight ||
                    pos.X < 0 ||
                    pos.Y < 0)
                    {
                        HideControls();
                    }
                }

                // Resetting the counter means a pointer resting on the controls is checked again
                // about four seconds later.
                _controlsShownForSeconds = 1;
            }
        }

        /// <summary>
        /// Stops the tick timer, slides the controls out and hides the cursor. The current pointer
        /// becomes the new baseline for GridWMP_MouseMove.
        /// </summary>
        private void HideControls()
        {
            if (_controlsTimer != null)
            {
                _controlsTimer.Stop();
            }

            AnimateOut();

            Mouse.OverrideCursor = Cursors.None;

            _lastMousePosition = Mouse.GetPosition(GridWMP);
        }

        /// <summary>
        /// Makes the controls visible and fills in the position before animating, so the first
        /// frame does not show old values.
        /// </summary>
        public void AnimateIn()
        {
            GridControls.Visibility = System.Windows.Visibility.Visible;

            ShowPositionInformation();

            AnimationHelper animationHelper = new AnimationHelper();
            animationHelper.AnimateThicknessBounce(GridControls, new Thickness(0, 0, 0, -75), new Thickness(0, 0, 0, 0), true, null);
        }

        public void AnimateOut()
        {
            AnimationHelper animationHelper = new AnimationHelper();
            // The delegate passed last sets _controlsTimer to null, which lets ShowControls and
            // GridWMP_MouseMove treat the controls as hidden again.
            animationHelper.AnimateThicknessBounce(GridControls, new Thickness(0, 0, 0, 0), new Thickness(0, 0, 0, -75), true,
                delegate
                {
                    _controlsTimer = null;
                });
        }

        /// <summary>
        /// Seeks to the clicked point on the progress bar. Example: a 400 px bar clicked at 100 px
        /// is 25%, which is 30000 ms of a 120000 ms file.
        /// </summary>
        private void RectangleProgressBG_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double barWidth = RectangleProgressBG.ActualWidth;
            double clickedX = e.GetPosition(RectangleProgressBG).X;

            RectangleProgressBar.Width = clickedX;

            double percentage = clickedX * 100 / barWidth;

            double toMoveToMiliseconds = percentage * this.Duration / 100;

            this.Position = (long)toMoveToMiliseconds;

            this.ShowPositionInformation();

            // Selects the subtitle line for the new position.
            this.AdjustSubtitlesAfterSeek();
        }

        private void RectangleProgressBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click is measured against the background rectangle, so a click on the filled
            // part gives the same result.
            RectangleProgressBG_MouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Finds the volume icon's top-left corner inside GridWMP and opens the slider there unless
        /// it is already showing.
        /// </summary>
        private void ImageVolume_MouseEnter(object sender, MouseEventArgs e)
        {
            GeneralTransform gt = ImageVolume.TransformToAncestor(GridWMP);
            Point p = gt.Transform(new Point(0, 0));

            if (GridVolumeSlider.Visibility != Visibility.Visible)
            {
                ShowVolumeSlider(p);
            }
        }

        private void ShowVolumeSlider(Point position)
        {
            // The slider opens only for a point strictly inside the page.
            if (position.X > 0 && position.Y > 0 && position.X < this.ActualWidth && position.Y < this.ActualHeight)
            {
                GeneralTransform gt = GridControls.TransformToAncestor(GridWMP);
                Point p = gt.Transform(new Point(0, 0));

                SliderVolume.Value = mediaPlayer.Volume * 100;

                // Sets the slider's left edge at the icon and its bottom edge at the top of the
                // control bar.
                GridVolumeSlider.Margin = new Thickness(position.X, p.Y - GridVolumeSlider.Height, 0, 0);

                DoubleAnimation da = new DoubleAnimation(0, 0.9, new TimeSpan(0, 0, 0, 0, 300));
                GridVolumeSlider.Visibility = Visibility.Visible;
                GridVolumeSlider.BeginAnimation(Grid.OpacityProperty, da);

                // A new 1-second timer checks whether the pointer has left; ShowVolumeSlider is
                // not called again while the slider is visible.
                _sliderTimer = new System.Windows.Forms.Timer();
                _sliderTimer.Tick += new EventHandler(SliderTimer_Tick);
                _sliderTimer.Interval = 1000;
                _sliderTimer.Start();
            }
        }

        /// <summary>
        /// Hides the slider only when the pointer is outside both the slider and the volume icon.
        /// </summary>
        void SliderTimer_Tick(object sender, EventArgs e)
        {
            Point pos = Mouse.GetPosition(GridVolumeSlider);
            if (pos.X > GridVolumeSlider.ActualWidth ||
                pos.Y > GridVolumeSlider.ActualHeight ||
                pos.X < 0 ||
                pos.Y < 0)
            {
                pos = Mouse.GetPosition(ImageVolume);
                if (pos.X > ImageVolume.ActualWidth ||
                pos.Y > ImageVolume.ActualHeight ||
                pos.X < 0 ||
                pos.Y < 0)
                {
                    HideVolumeSlider();
                }
            }
        }

        /// <summary>
        /// Stops and clears the timer, fades the slider to 0 over 400 ms, and sets it to Hidden
        /// when the fade completes.
        /// </summary>
        private void HideVolumeSlider()
        {
            _sliderTimer.Stop();
            _sliderTimer = null;

            DoubleAnimation da = new DoubleAnimation(0, new TimeSpan(0, 0, 0, 0, 400));
            da.Completed += new EventHandler(HideVolumeSlider_Completed);
            GridVolumeSlider.BeginAnimation(Grid.OpacityProperty, da);
        }

        private void HideVolumeSlider_Completed(object sender, EventArgs e)
        {
            GridVolumeSlider.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The slider's 0..100 range maps to volume 0..1, so 45 gives 0.45. Any value above 0.01
        /// switches the icon back to the normal volume style.
        /// </summary>
        private void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Volume = e.NewValue / 100;
                if (mediaPlayer.Volume > 0.01)
                {
                    ImageVolume.Style = (Style)this.FindResource("ImageVideoVolume");
                }
            }
        }

        #region Image Mouse Events

        /// <summary>
        /// Press handlers switch to the pressed ("Down") style and act. Release and leave handlers
        /// restore the normal style.
        /// </summary>
        private void ImagePause_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImagePause.Style = (Style)this.FindResource("ImageVideoPauseDown");
            Pause();
        }

        private void ImageStop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageStop.Style = (Style)this.FindResource("ImageVideoStopDown");
            Stop();
        }

        private void ImagePlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImagePlay.Style = (Style)this.FindResource("ImageVideoPlayDown");
            Play();
        }

        private void ImageVolume_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Mute();
        }

        private void ImageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageClose.Style = (Style)this.FindResource("ImageVideoCloseDown");
        }

        private void ImagePause_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImagePause.Style = (Style)this.FindResource("ImageVideoPause");
        }

        private void ImageStop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImageStop.Style = (Style)this.FindResource("ImageVideoStop");
        }

        private void ImagePlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImagePlay.Style = (Style)this.FindResource("ImageVideoPlay");
        }

        /// <summary>
        /// On release and leave, the icon shows the mute style while _muteVolume holds a saved
        /// volume.
        /// </summary>
        private void ImageVolume_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_muteVolume != null)
            {
                ImageVolume.Style = (Style)this.FindResource("ImageVideoVolumeMute");
            }
            else
            {
                ImageVolume.Style = (Style)this.FindResource("ImageVideoVolume");
            }
        }

        /// <summary>
        /// Close acts on button release, not on press; ImageClose_MouseLeftButtonDown only changes
        /// the style.
        /// </summary>
        private void ImageClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImageClose.Style = (Style)this.FindResource("ImageVideoClose");
            EndVideoPlayer(false);
        }

        private void ImagePause_MouseLeave(object sender, MouseEventArgs e)
        {
            ImagePause.Style = (Style)this.FindResource("ImageVideoPause");
        }

        private void ImageStop_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageStop.Style = (Style)this.FindResource("ImageVideoStop");
        }

        private void ImagePlay_MouseLeave(object sender, MouseEventArgs e)
        {
            ImagePlay.Style = (Style)this.FindResource("ImageVideoPlay");
        }

        private void ImageVolume_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_muteVolume != null)
            {
                ImageVolume.Style = (Style)this.FindResource("ImageVideoVolumeMute");
            }
            else
            {
                ImageVolume.Style = (Style)this.FindResource("ImageVideoVolume");
            }
        }

        private void ImageClose_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageClose.Style = (Style)this.FindResource("ImageVideoClose");
        }

        #endregion     
    }
}
