/*
 * Builds a radial menu of image tiles from the active modules, keeps a clock label current, and
 * after an idle period hands a list of photo or poster files to the screensaver. Remote, keyboard
 * and mouse input meet in the same paths. Arrow buttons move the radial selection and refresh the
 * label. Enter, Space or a click on the already selected tile turn that tile's Tag into a page
 * navigation or an exit action. Start sets the idle interval, registers the button handler and
 * starts both timers, and Stop halts the timers when navigating away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MultiMediaCenter.RemoteControl;
using System.Windows.Media.Imaging;
using System.Media;
using System.Windows.Forms;
using MmcButton = MultiMediaCenter.RemoteControl.MediaCenterButton;

namespace MultiMediaCenter
{
  /// <summary>
  /// Interaction logic for PageMainMenu.xaml
  /// </summary>
  public partial class PageMainMenu : Page
  {
    /// <summary>
    /// Acts as a one-shot idle timer: its Tick handler stops it, and every button press restarts
    /// it, so it fires only after the configured minutes pass with no input.
    /// </summary>
    Timer _screensaverTimer;
    /// <summary>
    /// Guards AnimateIn so the desktop zoom and fade intro runs only on the first Loaded event, not
    /// on later returns to this page.
    /// </summary>
    bool _isFirstLoad = true;
    Timer _timeTimer = new Timer();
    /// <summary>
    /// These start at 128 and only grow: AddRadialPanelChild raises them to the largest tile
    /// bitmap, and InitializeRadialPanelMenu then uses them as the panel's element size.
    /// </summary>
    double maxWidth = 128;
    double maxHeight = 128;

    public PageMainMenu()
    {
      InitializeComponent();

      // The configured skin is loaded before the menu tiles are built below.
      StateNavigator.LoadSkin(StateNavigator.Configuration.Skin);

      //take a snapshot of the current desktop; show this instead of
      //transparency
      ImageDesktop.Source = ScreenCapturer.GetDesktop();

      //add ContextMenu on the background Image
      System.Windows.Controls.ContextMenu cm = Utility.GetContextMenu();

      System.Windows.Controls.MenuItem mi = Utility.MakeMenuItem("Keyboard");
      mi.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
      {
        StateNavigator.Navigate(MmcPage.Keyboard, this);
      });
      cm.Items.Add(mi);

      Utility.ContextMenuAddSpacer(cm);

      mi = Utility.MakeMenuItem("Minimize");
      mi.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
      {
        StateNavigator.Minimize();
      });
      cm.Items.Add(mi);

      mi = Utility.MakeMenuItem("Exit");
      mi.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
      {
        StateNavigator.Exit();
      });
      cm.Items.Add(mi);

      ImageBackground.ContextMenu = cm;

      // After the panel finishes moving, the label is refreshed if it is hidden or stale.
      RadialPanelMenu.NavigationCompleted += new EventHandler(RadialPanelMenu_NavigationCompleted);

      // Each tick redraws the date and time labels, and Start also calls the handler once directly
      // so the labels are filled right away.
      _timeTimer.Interval = 1000; // 1 second
      _timeTimer.Tick += new EventHandler(TimeTimer_Tick);

      InitializeRadialPanelMenu();
      // No interval is set here; Start sets it from configuration before starting the timer.
      _screensaverTimer = new Timer();
      _screensaverTimer.Tick += new EventHandler(ScreensaverTimer_Tick);
    }

    /// <summary>
    /// Photos come from the photo cache, counting only entries that are files. With fewer than 5,
    /// movie posters replace them, but only if the movie cache file exists. For example, 3 photos
    /// and a movie cache with 10 posters give the 10 posters, while 3 photos and no movie cache
    /// still give the 3 photos. With an empty list nothing is shown, and the timer stays stopped
    /// until the next button press or Start.
    /// </summary>
    void ScreensaverTimer_Tick(object sender, EventArgs e)
    {
      _screensaverTimer.Stop(); //one-shot timer
      List<string> photorFiles = null;
      if (System.IO.File.Exists(PhotoItem.CacheXmlFile))
      {
        photorFiles = PagePhotos.DeserializePhotos().AsFileList().
          Where(i => i.IsFile).Select(i => i.FileName).ToList();
      }
      //only display photos when we have at least 5
      if (photorFiles == null || photorFiles.Count < 5)
      {
        if (System.IO.File.Exists(MovieItem.CacheXmlFile))
        {
          photorFiles = PageMovie.DeserializeMovies(MovieItem.CacheXmlFile).AsFileList().
            Where(i => !string.IsNullOrEmpty(i.PosterFileName)).
            Select(i => i.PosterFileName).ToList();
        }
      }

      if (photorFiles != null && photorFiles.Count > 0)
      {
        StateNavigator.NavigateToScreensaver(photorFiles);
      }
    }

    /// <summary>
    /// Can be called again to rebuild the menu, since it clears the panel first. The element size
    /// is set only after all tiles are added, because AddRadialPanelChild may enlarge maxWidth and
    /// maxHeight. Click handlers go on child 0 of each Grid, the Image that AddRadialPanelChild
    /// puts there.
    /// </summary>
    public void InitializeRadialPanelMenu()
    {
      RadialPanelMenu.Children.Clear();
      foreach (MmcModule mod in StateNavigator.GetActiveModules())
      {
        AddRadialPanelChild(mod);
      }

      RadialPanelMenu.ElementHeight = maxHeight;
      RadialPanelMenu.ElementWidth = maxWidth;
      RadialPanelMenu.ArrangeSpread();

      foreach (Grid g in RadialPanelMenu.Children)
      {
        ((g.Children[0] as Image)).MouseLeftButtonDown += new MouseButtonEventHandler(PageMainMenu_MouseLeftButtonDown);
      }
      
      //label
      ShowSelectedLabel();
    }

    void TimeTimer_Tick(object sender, EventArgs e)
    {
      LabelDate.Content = DateTime.Now.ToLongDateString();
      // Each part is padded to two digits in 24-hour form, so 9:05:07 in the morning shows as
      // 09:05:07.
      LabelTime.Content = string.Format("{0:00}:{1:00}:{2:00}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
    }

    void RadialPanelMenu_NavigationCompleted(object sender, EventArgs e)
    {
      // The label animation restarts only when the label is faded (opacity below 0.5) or shows a
      // tag other than the selected tile's. This avoids a flicker when it is already correct.
      if (LabelSelectedMenuItem.Opacity < 0.5 ||
          LabelSelectedMenuItem.Content.ToString() != ((RadialPanelMenu.SelectedChild as Grid).Children[0] as Image).Tag.ToString())
      {
        ShowSelectedLabel();
      }
    }

    void ShowSelectedLabel()
    {
      // The label first fades from 0.8 to 0 in 0.1 s, and the Completed handler then swaps the
      // text and fades it back in.
      DoubleAnimation da = new DoubleAnimation(0.8, 0.0, TimeSpan.FromSeconds(.1));
      da.Completed += new EventHandler(LabelSelectedMenuItemDA_Completed);
      LabelSelectedMenuItem.BeginAnimation(OpacityProperty, da);
    }

    void LabelSelectedMenuItemDA_Completed(object sender, EventArgs e)
    {
      // While moves are still queued, the label stays hidden. Once the motion ends,
      // NavigationCompleted sees opacity below 0.5 and calls ShowSelectedLabel again.
      if (RadialPanelMenu.HasPendingNavigationRequests)
      {
        return;
      }
      LabelSelectedMenuItem.Content = ((RadialPanelMenu.SelectedChild as Grid).Children[0] as Image).Tag.ToString();
      // With only a target value, the animation starts from the current opacity (0 after the
      // fade-out) and reaches 0.8 in 0.2 s.
      DoubleAnimation da = new DoubleAnimation(0.8, TimeSpan.FromSeconds(.2));
      LabelSelectedMenuItem.BeginAnimation(OpacityProperty, da);
    }

    public void Start()
    {
      // The setting is in minutes and the timer interval in milliseconds, so 5 minutes becomes
      // 300000.
      _screensaverTimer.Interval = 60000 * StateNavigator.Configuration.ScreensaverWaitMinutes;
      StateNavigator.AddRemoteButtonPressedEvent(new RemoteControlDevice.RemoteControlDeviceEventHandler(RemoteOrKeyboard_ButtonPressed));
      TimeTimer_Tick(null, null);
      _timeTimer.Start();
      _screensaverTimer.Start();
    }

    //Stop() is a misnomer; it only stops our timers when navigating 'away'
    public void Stop()
    {
      _screensaverTimer.Stop();
      _timeTimer.Stop();
    }

    void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
    {
      // Stopping and then starting resets the idle countdown to zero on any button.
      _screensaverTimer.Stop();
      _screensaverTimer.Start();

      if (e.Button == MmcButton.Left)
      {
        PlayMenuSound();
        RadialPanelMenu.MoveLeft();
        ShowSelectedLabel();
      }
      else if (e.Button == MmcButton.Right)
      {
        PlayMenuSound();
        RadialPanelMenu.MoveRight();
        ShowSelectedLabel();
      }

      if (e.Button == MmcButton.Down)
      {
        PlayMenuSound();
        RadialPanelMenu.MoveDown();
        ShowSelectedLabel();
      }
      else if (e.Button == MmcButton.Up)
      {
        PlayMenuSound();
        RadialPanelMenu.MoveUp();
        ShowSelectedLabel();
      }
      if (e.Button == MmcButton.Enter || e.Button == MmcButton.Space)
      {
        PlayMenuSound();
        // The tag is the module text's file name without extension, set in AddRadialPanelChild.
        string name = ((RadialPanelMenu.SelectedChild as Grid).Children[0] as Image).Tag.ToString();
        RemoteOrKeyboardProcessEnter(name);
      }
    }

    /// <summary>
    /// The screensaver timer is stopped because a page change or exit follows. The tag is
    /// upper-cased, so "Music" matches "MUSIC". Tags that match no branch navigate nowhere.
    /// </summary>
    private void RemoteOrKeyboardProcessEnter(string tag)
    {
      _screensaverTimer.Stop();

      tag = tag.ToUpper();
      if (tag == "VIDEO")
      {
        StateNavigator.Navigate(MmcPage.Movies, this);
      }
      else if (tag == "DVD")
      {
        StateNavigator.Navigate(MmcPage.Dvd, this);
      }
      else if (tag == "YOUTUBE")
      {
        StateNavigator.Navigate(MmcPage.YouTube, this);
      }
      else if (tag == "MUSIC")
      {
        StateNavigator.Navigate(MmcPage.Music, this);
      }
      else if (tag == "PHOTOS")
      {
        StateNavigator.Navigate(MmcPage.Photos, this);
      }
      else if (tag == "CONFIGURATION")
      {
        StateNavigator.Navigate(MmcPage.Configuration, this);
      }
      else if (tag == "STREAMING")
      {
        StateNavigator.Navigate(MmcPage.Streaming, this);
      }
      else if (tag == "EXIT")
      {
        // ExitAction is compared case-insensitively, and the hibernate value must be spelled
        // "HYPERNATE" as written here. Any other value, including an empty one, falls through to a
        // plain exit.
        Configuration conf = StateNavigator.Configuration;
        if (String.Compare(conf.MainMenu.ExitAction, "SHUTDOWN",
                      StringComparison.OrdinalIgnoreCase) == 0)
        {
          Utility.Shutdown();
          StateNavigator.Exit();
        }
        else if (String.Compare(conf.MainMenu.ExitAction, "HYPERNATE",
                      StringComparison.OrdinalIgnoreCase) == 0)
        {
          // force is true, so the system suspends without asking applications, and wake events
          // stay enabled.
          System.Windows.Forms.Application.SetSuspendState(PowerState.Hibernate, true, false);
        }
        else if (String.Compare(conf.MainMenu.ExitAction, "STANDBY",
              StringComparison.OrdinalIgnoreCase) == 0)
          System.Windows.Forms.Application.SetSuspendState(PowerState.Suspend, true, false);
        else
        {
          //exit by default
          StateNavigator.Exit();
        }
      }
    }

    private void PlayMenuSound()
    {
      // The path is plain concatenation, so BaseDirectory must end with a separator. A new
      // SoundPlayer is made on each call, and Play returns without waiting for the sound to
      // finish.
      SoundPlayer player = new SoundPlayer(
        StateNavigator.BaseDirectory + "Sounds\\start.wav");
      player.Play();
    }

    private void AddRadialPanelChild(MmcModule module)
    {
      // The tile's picture comes from the module's Style. The Tag keeps only the file name, so a
      // module text of "Music.png" gives "Music".
      Image image = new Image();
      image.Style = module.ImageStyle;
      image.Tag = System.IO.Path.GetFileNameWithoutExtension(module.Text);

      Grid grid = new Grid();
      double w = 128;
      double h = 128;
      // Tiles default to 128x128. When the style supplies a bitmap, its pixel size is used instead
      // and may raise the shared maximums.
      if (image.Source != null)
      {
        BitmapSource bs = (BitmapSource)image.Source;
        w = bs.PixelWidth;
        h = bs.PixelHeight;
        if (w > maxWidth)
        {
          maxWidth = w;
        }
        if (h > maxHeight)
        {
          maxHeight = h;
        }
      }
      grid.Width = w;
      grid.Height = h;
      image.Width = w;
      image.Height = h;
      image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      image.VerticalAlignment = System.Windows.VerticalAlignment.Center;

      grid.Children.Add(image);
      // The Grid keeps its module in Tag, while the Image keeps the name used for navigation.
      grid.Tag = module;

      RadialPanelMenu.Children.Add(grid);
    }

    //this is an animation that starts at the same resolution of your
    //actual desktop and quicly 'zooms' in/fades-out
    public void AnimateIn()
    {
      // Over 2 s the desktop snapshot shrinks from its own height to 1 with full acceleration, so
      // it starts slowly and speeds up. At the same time it fades from 1 to 0.1, and the fade's
      // completion hides the image.
      double animationTime = 2.0;

      //grow
      DoubleAnimation da = new DoubleAnimation(ImageDesktop.Source.Height, 1.0, TimeSpan.FromSeconds(animationTime));
      da.AccelerationRatio = 1.0;
      ImageDesktop.BeginAnimation(FrameworkElement.HeightProperty, da);

      //fade
      DoubleAnimation animFade = new DoubleAnimation(1.0, 0.1, TimeSpan.FromSeconds(animationTime));
      animFade.Completed += new EventHandler(animFade_Completed);
      ImageDesktop.BeginAnimation(OpacityProperty, animFade);
    }

    void animFade_Completed(object sender, EventArgs e)
    {
      ImageDesktop.Visibility = Visibility.Hidden;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      // The flag is cleared first, so later Loaded events skip the intro.
      if (_isFirstLoad)
      {
        _isFirstLoad = false;
        AnimateIn();
      }
    }

    /// <summary>
    /// A click on the tile that is already selected acts like Enter and marks the event handled. A
    /// click on any other tile moves the panel straight to it and refreshes the label.
    /// </summary>
    void PageMainMenu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      PlayMenuSound();
      Image img = sender as Image;
      if (img != null)
      {
        if (((RadialPanelMenu.SelectedChild as Grid).Children[0] as Image) == img)
        {
          string name = img.Tag.ToString();
          RemoteOrKeyboardProcessEnter(name);
          e.Handled = true;
          return;
        }

        RadialPanelMenu.MoveDirectlyToSelectedElement(img);
        ShowSelectedLabel();
      }
    }
  }
}
