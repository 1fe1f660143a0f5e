/*
 * Runs the photo page: it keeps a tree of folders and photo files, reads it from an XML cache or
 * rebuilds it by scanning the configured folders, shows one folder at a time as thumbnail tiles,
 * and opens photos full screen or in a timed slideshow with animated transitions.
 * StackPanelNavigation is the path of buttons: the first leads to the main menu, the second holds
 * the root, and later ones hold folders opened from there or a date grouping.
 * AddElementsToPhotosPanel fills the tile panel and may push a button, while GoBack and
 * NavigationButton_Click pop them. A scan runs in order: Scan, then RebuildXml once the popup has
 * faded in, then the background walk in CacheAllImages, then saving and reloading the cache. Files
 * already in the previous tree keep their cached data, and remote and keyboard keys all arrive in
 * RemoteOrKeyboard_ButtonPressed, which also restarts the screensaver wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media;
using System.IO;
using MultiMediaCenter.RemoteControl;
using WinForms = System.Windows.Forms;
using Xml = System.Xml.Serialization;
using System.ComponentModel;

namespace MultiMediaCenter
{
  /// <summary>
  /// Interaction logic for PagePhotos.xaml
  /// </summary>
  public partial class PagePhotos : Page
  {
    #region Variables

    /// <summary>
    /// The folder tree being browsed and cached; its Children hold subfolders and photo files, and
    /// each scan replaces it with a new tree.
    /// </summary>
    PhotoItem _root;
    /// <summary>
    /// A holder item whose Children are the photos of the running slideshow, set by StartSlideShow;
    /// the tick disables the timer when it is null or empty.
    /// </summary>
    PhotoItem _slideShowList;

    /// <summary>
    /// Advances the slideshow; as a Windows Forms timer its Tick runs on the UI thread, so the
    /// handler can change the images directly.
    /// </summary>
    System.Windows.Forms.Timer _slideShowTimer;

    /// <summary>
    /// True while the commands popup slides in; IsAnimating then swallows keys.
    /// </summary>
    bool _animating;
    /// <summary>
    /// The latest key swallowed during an animation, replayed by FireLastKeyPressedWhileAnimating;
    /// None means nothing is waiting.
    /// </summary>
    MediaCenterButton _lastKeyPressedWhileAnimating;

    /// <summary>
    /// Index of the next photo the slideshow tick will show, not of the one on screen.
    /// </summary>
    int _slideShowIndex;

    /// <summary>
    /// Backing value of TotalCount.
    /// </summary>
    int _totalCount;

    /// <summary>
    /// Text of the scan popup, updated with progress; it exists between Scan and
    /// HidePopupCompleted.
    /// </summary>
    Label _labelScanning;

    BackgroundWorker _worker;

    /// <summary>
    /// Files of the tree from before a scan, matched by FileName so known files reuse their
    /// thumbnail and metadata instead of being processed again.
    /// </summary>
    List<PhotoItem> _oldItems = new List<PhotoItem>();
    /// <summary>
    /// Opens the screensaver after ScreensaverWaitMinutes without input; each key press restarts
    /// it.
    /// </summary>
    WinForms.Timer _screensaverTimer;

    #endregion

    #region Constructor        

    /// <summary>
    /// Wires the context menu, the load and selection handlers and both timers; the screensaver
    /// interval is set later in Start, because it comes from configuration.
    /// </summary>
    public PagePhotos()
    {
      InitializeComponent();

      ContextMenu = MakeContextMenu();

      Loaded += PagePhotos_Loaded;

      PanelPhotos.SelectedIndexChanged += PanelPhotos_SelectedIndexChanged;

      _slideShowTimer = new System.Windows.Forms.Timer();
      // 5000 ms, so each slideshow photo stays five seconds.
      _slideShowTimer.Interval = 5000;
      _slideShowTimer.Tick += SlideShowTimer_Tick;

      _screensaverTimer = new WinForms.Timer();
      _screensaverTimer.Tick += ScreenSaverTimer_Tick;

    }


    #endregion

    #region Events



    /// <summary>
    /// Fires when the whole wait passed with no key; StartScreenSaver stops the timer so it does
    /// not fire again.
    /// </summary>
    void ScreenSaverTimer_Tick(object sender, EventArgs e)
    {
      StartScreenSaver();
    }


    /// <summary>
    /// Shows the photo at _slideShowIndex, then advances and wraps. For three photos the indexes
    /// shown run 0, 1, 2, 0: after showing index 2 the index becomes 3, which is not below the
    /// count, so it returns to 0.
    /// </summary>
    void SlideShowTimer_Tick(object sender, EventArgs e)
    {
      // A missing or empty list, or a negative index, ends the slideshow by disabling the timer
      // instead of showing anything.
      if ((null != _slideShowList) && (_slideShowList.Children.Count > 0) && (_slideShowIndex >= 0))
      {
        // Always passes true, so ScrollLeftOrRight moves the same way for every slide.
        ShowPhoto(_slideShowList.Children[_slideShowIndex], true);

        _slideShowIndex++;

        if (_slideShowIndex >= _slideShowList.Children.Count) { _slideShowIndex = 0; }
      }
      else
      {
        _slideShowTimer.Enabled = false;
      }

    }




    /// <summary>
    /// Show the information of the selected element, or hide it when nothing is selected.
    /// </summary>
    void PanelPhotos_SelectedIndexChanged(object sender, RoutedEventArgs e)
    {
      var selectedPhotoItem = SelectedPhotoItem;

      if (null != selectedPhotoItem)
      {
        // Shown 1-based: selecting index 0 in a panel of 5 tiles gives "1 of 5".
        LabelXOfY.Content = string.Format("{0} of {1}", PanelPhotos.SelectedIndex + 1, PanelPhotos.Children.Count);

        // Files list the metadata read during the scan; the camera model and orientation lines are
        // left out when those values are empty.
        if (selectedPhotoItem.IsFile)
        {
          TextBlockPhotoInfo.Text = "File name: " + System.IO.Path.GetFileName(selectedPhotoItem.FileName) + Environment.NewLine
            + "Resolution: " + selectedPhotoItem.Width + "x" + selectedPhotoItem.Height + Environment.NewLine
            + (string.IsNullOrEmpty(selectedPhotoItem.CameraModel) ? string.Empty : "Camera model: " + selectedPhotoItem.CameraModel + Environment.NewLine)
            + "Date taken: " + selectedPhotoItem.DateTaken.ToShortDateString() + " " + selectedPhotoItem.DateTaken.ToShortTimeString() + Environment.NewLine
            + "File size: " + selectedPhotoItem.FileSizeForDisplay + Environment.NewLine
            + (string.IsNullOrEmpty(selectedPhotoItem.Orientation) ? string.Empty : "Orientation: " + selectedPhotoItem.Orientation);
        }
        else
        {
          // Counts direct children only, not nested ones. Example: 2 subfolders and 3 photos give
          // "Folder contains 2 folders and 3 photos".
          int filesCount = selectedPhotoItem.Children.Where(i => i.IsFile).Count();
          int foldersCount = selectedPhotoItem.Children.Count - filesCount;

          TextBlockPhotoInfo.Text = string.Empty;

          if (foldersCount > 0)
          {
            if (foldersCount == 1)
            {
              TextBlockPhotoInfo.Text = "Folder contains one folder";
            }
            else
            {
              TextBlockPhotoInfo.Text = "Folder contains " + foldersCount + " folders";
            }
          }

          // The photo clause starts the sentence when there were no folders and joins it with
          // "and" otherwise; a folder with neither leaves the text empty while the panel is still
          // shown.
          var andString = "Folder contains ";

          if (TextBlockPhotoInfo.Text.Length > 0)
          {
            andString = " and ";
          }

          if (filesCount > 0)
          {
            if (filesCount == 1)
            {
              TextBlockPhotoInfo.Text += andString + " one photos";
            }
            else
            {
              TextBlockPhotoInfo.Text += andString + filesCount + " photos";
            }
          }
        }

        StackPanelPhotoInfo.Visibility = Visibility.Visible;

      }
      else
      {
        LabelXOfY.Content = "No elements";
        StackPanelPhotoInfo.Visibility = Visibility.Hidden;
      }


    }


    /// <summary>
    /// Builds the tree only on the first load; later loads keep _root and the page as it was.
    /// Without AutoScan the cache is shown as is, and a scan runs only when no cache file exists or
    /// it can't be read.
    /// </summary>
    void PagePhotos_Loaded(object sender, RoutedEventArgs e)
    {
      if (null == _root)
      {
        // With AutoScan the cache is read only so the scan that always follows can take over the
        // known files' data through _oldItems.
        if (StateNavigator.Configuration.Photos.AutoScan)
        {
          if (File.Exists(PhotoItem.CacheXmlFile))
          {
            try
            {
              _root = DeserializePhotos();
            }
            catch (InvalidOperationException)
            {
              // A cache that can't be read is left out; the scan below builds the tree anew.
            }
          }

          // Scan does not fill the panel itself; the navigation is rebuilt when the worker
          // finishes.
          Scan();

        }
        else
        {
          if (!File.Exists(PhotoItem.CacheXmlFile))
          {
            Scan();
          }
          else
          {
            try
            {
              LoadPhotosXml();
            }
            catch (InvalidOperationException)
            {
              // A cache that can't be read is scanned anew, as if it were missing.
              Scan();
              return;
            }

            // One button or fewer means the path was never built; a path already built is left as
            // it is.
            if (StackPanelNavigation.Children.Count <= 1)
            {
              InitializeNavigation();
            }
          }
        }
      }
    }

    /// <summary>
    /// Rebuild the navigation with the menu button and the root folder.
    /// </summary>
    void InitializeNavigation()
    {
      //Clear list
      StackPanelNavigation.Children.Clear();

      // The Menu item has no children, so this call only clears the panel and pushes the button at
      // index 0, which NavigationButton_Click treats as the way to the main menu; the next call
      // then fills the panel with the root's items.
      AddElementsToPhotosPanel(new PhotoItem() { Title = "Menu", Children = new List<PhotoItem>() }, true);
      AddElementsToPhotosPanel(_root, true);

    }

    /// <summary>
    /// Event-handler form, so the rebuild can be attached to an animation's Completed event after a
    /// scan.
    /// </summary>
    void InitializeNavigation(object sender, EventArgs e)
    {
      InitializeNavigation();
    }


    private void AddElementsToPhotosPanel(PhotoItem photoItem, bool addToNavigation)
    {
      AddElementsToPhotosPanel(photoItem, addToNavigation, null);
    }

    /// <summary>
    /// Rebuilds the tile panel from parentItem's direct children, optionally pushes a path button
    /// for parentItem, and selects lastItem when given, else the first tile. Each tile is a Grid
    /// whose Tag is its PhotoItem; SelectedPhotoItem, the selection restore below and the click
    /// handler rely on that.
    /// </summary>
    private void AddElementsToPhotosPanel(PhotoItem parentItem, bool addToNavigation, PhotoItem lastItem)
    {
      //Clear list
      PanelPhotos.Children.Clear();

      //Add all items
      var query = from PhotoItem item in parentItem.Children orderby item.IsFile, (item.IsFile ? item.DateTaken.Ticks.ToString() : " " + item.Title) select item;

      // The query puts folders first, since false orders before true, and sorts folders by title
      // and files by the decimal string of DateTaken.Ticks, which for tick strings of equal length
      // is time order.
      foreach (var item in query)
      {
        var gridNew = new Grid();


        var rectangle = new Rectangle();
        rectangle.Margin = new Thickness(2, 2, 2, 2);
        rectangle.RadiusX = 10;
        rectangle.RadiusY = 10;
        // FindResource throws when the resource is missing, so the tile background brush must be
        // defined for the page.
        rectangle.Fill = (SolidColorBrush)FindResource("SolidBrushPopupBackground");

        gridNew.Children.Add(rectangle);

        var itemPanel = new StackPanel();
        itemPanel.Margin = new Thickness(5, 5, 5, 5);
        itemPanel.Orientation = Orientation.Vertical;

        //Create Photo
        var imageAlbum = new Image();
        imageAlbum.Margin = new Thickness(2, 2, 2, 2);
        imageAlbum.HorizontalAlignment = HorizontalAlignment.Stretch;
        imageAlbum.VerticalAlignment = VerticalAlignment.Stretch;
        imageAlbum.Tag = item;
        if (item.IsFile)
        {
          // Files show their stored thumbnail; folders take their look from the ImageVideoFolder
          // style.
          imageAlbum.Source = item.ThumbnailImage;
        }
        else
        {
          imageAlbum.Style = (Style)FindResource("ImageVideoFolder");
        }

        itemPanel.Children.Add(imageAlbum);

        //Create title description        
        var labelDescription = new Label();
        labelDescription.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
        labelDescription.Content = item.Title;
        labelDescription.FontSize = 14;
        labelDescription.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
        labelDescription.HorizontalAlignment = HorizontalAlignment.Center;
        labelDescription.Margin = new Thickness(2, 2, 2, 2);
        labelDescription.VerticalAlignment = VerticalAlignment.Bottom;
        itemPanel.Children.Add(labelDescription);

        gridNew.Children.Add(itemPanel);
        // The Grid's Tag is what SelectedPhotoItem reads; the image's Tag holds the same item.
        gridNew.Tag = item;

        //Create border for selected photo
        var borderSelected = new Border();
        borderSelected.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 250, 250));
        borderSelected.BorderThickness = new Thickness(2);
        borderSelected.CornerRadius = new CornerRadius(10);

        gridNew.Children.Add(borderSelected);

        // One handler for all tiles; the sender is the tile's Grid.
        gridNew.MouseLeftButtonDown += PanelPhotoElement_MouseLeftButtonDown;

        // Scales the title so its width matches the thumbnail width. Example: a 160-wide thumbnail
        // and a label measured 80 wide give factor 2, so 14 becomes 28.
        if (null != imageAlbum.Source)
        {
          //Auto fit the label
          var maxSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
          // Measure and Arrange are run by hand because the label is not yet laid out in the page,
          // and ActualWidth is only set by Arrange.
          labelDescription.Measure(maxSize);
          labelDescription.Arrange(new Rect(labelDescription.DesiredSize));

          var factor = imageAlbum.Source.Width / labelDescription.ActualWidth;
          labelDescription.FontSize = labelDescription.FontSize * factor;

          labelDescription.Measure(maxSize);
          labelDescription.Arrange(new Rect(labelDescription.DesiredSize));

          // When the image's Height exceeds 40 and the thumbnail is less than five label heights
          // tall, the font shrinks so the label becomes about a fifth of it. Example: thumbnail
          // height 100 and label height 40 give ratio 2.5, factor 5 / 2.5 = 2, so the font is
          // halved.
          if ((imageAlbum.Height > 40) && ((imageAlbum.Source.Height / labelDescription.ActualHeight) < 5))
          {
            factor = 5 / (imageAlbum.Source.Height / labelDescription.ActualHeight);
            labelDescription.FontSize = labelDescription.FontSize / factor;
          }
        }

        //Add Panel with info
        PanelPhotos.Children.Add(gridNew);
      }

      // With no lastItem the first tile is selected; otherwise the tile whose item is lastItem by
      // reference, and when none matches the selection is left as the panel has it.
      if (null == lastItem)
      {
        if (PanelPhotos.Children.Count > 0) { PanelPhotos.SelectedIndex = 0; }
      }
      else
      {
        var counter = 0;
        foreach (Grid grid in PanelPhotos.Children)
        {
          var currentItem = grid.Tag as PhotoItem;

          if (currentItem == lastItem)
          {
            PanelPhotos.SelectedIndex = counter;
            break;
          }
          counter++;
        }
      }

      if (addToNavigation)
      {
        // The new button goes at the end of the path, so GoBack and StartSlideShow can take the
        // last button as the folder now listed.
        var button = Utility.GetMMCButton(parentItem.Title);
        button.Tag = parentItem;
        button.Click += NavigationButton_Click;
        button.Focusable = false;
        StackPanelNavigation.Children.Add(button);
      }
    }

    /// <summary>
    /// A first click on a tile selects it; a click on the tile already selected opens it as Enter
    /// would. Handled stops the event from bubbling further up.
    /// </summary>
    private void PanelPhotoElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var uiElement = sender as UIElement;

      if (null != uiElement)
      {
        if (PanelPhotos.SelectedItem == uiElement)
        {
          SelectedItemProcessEnter();
        }
        else
        {
          PanelPhotos.SelectedItem = uiElement;
        }

        e.Handled = true;
      }
    }



    /// <summary>
    /// Shows item full screen. When a photo is already shown its image moves to the back layer, the
    /// new one loads into the front layer and a transition runs; left is the direction hint used by
    /// ScrollLeftOrRight. The first photo loads with no transition.
    /// </summary>
    private void ShowPhoto(PhotoItem item, bool left)
    {
      ImagePhotoBack.Visibility = Visibility.Visible;
      ImagePhotoFront.Visibility = Visibility.Visible;
      RectangleImageBackground.Visibility = Visibility.Visible;

      if (null != ImagePhotoFront.Source)
      {
        // Cloned so the back layer keeps the old picture while the front Source is replaced.
        ImagePhotoBack.Source = ImagePhotoFront.Source.Clone();
        ImagePhotoBack.Visibility = Visibility.Visible;

        // Loaded to fit the page's current size.
        item.LoadPhotoAsBitmapSourceAndRotateIfNeccesary(ImagePhotoFront, this.ActualWidth, this.ActualHeight);
        MakeImageTransition(ImagePhotoBack, ImagePhotoFront, TimeSpan.FromSeconds(0.5), left);
      }
      else
      {
        ImagePhotoFront.Source = null;
        ImagePhotoFront.Visibility = Visibility.Visible;
        item.LoadPhotoAsBitmapSourceAndRotateIfNeccesary(ImagePhotoFront, this.ActualWidth, this.ActualHeight);
      }
    }

    private void MakeImageTransition(Image oldImage, Image newImage, TimeSpan timeSpan, bool left)
    {
      MakeImageTransitionViaEffect(oldImage, newImage, timeSpan, left, StateNavigator.Configuration.Photos.TransitionEffect);
    }

    /// <summary>
    /// Runs the chosen effect between the two layers and returns timeSpan unchanged; Random calls
    /// this method again with one concrete value.
    /// </summary>
    private TimeSpan MakeImageTransitionViaEffect(Image oldImage, Image newImage, TimeSpan timeSpan, bool left, PhotoConfigurationTransition effect)
    {
      switch (effect)
      {
        case PhotoConfigurationTransition.None:
          // No effect: the old picture is dropped at once.
          ImagePhotoBack.Source = null;
          break;
        case PhotoConfigurationTransition.Blitz:
          Blitz(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.FadeLeft:
          // FadeLeft (360 degrees, the same axis as 0) and FadeUp (90) use the up-left wipe;
          // FadeDown (90) and FadeRight (0) use the down-right one.
          GradientSlideUpLeft(360, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.Fade:
          Fade(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.FadeUp:
          GradientSlideUpLeft(90, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.FadeDown:
          GradientSlideDownRight(90, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.FadeRight:
          GradientSlideDownRight(0, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.Random:
          var names = Enum.GetNames(typeof(PhotoConfigurationTransition));
          // Picks uniformly among all enum names except the first two, so a Random draw never
          // yields the first two declared values. With 13 names, Next(11) + 2 gives an index of 2
          // to 12. This relies on declaration order: if an entry is added before or between the
          // first two, the excluded set changes.
          var randomEffect = names[new Random().Next(names.Length - 2) + 2];
          MakeImageTransitionViaEffect(oldImage, newImage, timeSpan, left, (PhotoConfigurationTransition)Enum.Parse(typeof(PhotoConfigurationTransition), randomEffect));
          break;
        case PhotoConfigurationTransition.ScrollLeft:
          ScrollLeft(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.ScrollRight:
          ScrollRight(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.ScrollUp:
          ScrollUp(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.ScrollDown:
          ScrollDown(oldImage, newImage, timeSpan);
          break;
        case PhotoConfigurationTransition.ScrollLeftOrRight:
          // Left scrolls left and anything else right; the slideshow always passes true.
          if (left)
          {
            ScrollLeft(oldImage, newImage, timeSpan);
          }
          else
          {
            ScrollRight(oldImage, newImage, timeSpan);
          }
          break;

      }
      return timeSpan;
    }



    /// <summary>
    /// Common end of the transitions: the back layer with the old picture is hidden so only the
    /// front shows.
    /// </summary>
    void TransitionCompletedHidePhotoBack(object sender, EventArgs e)
    {
      ImagePhotoBack.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Fades the front layer in over the back, which stays visible until the animation ends. The
    /// animation holds its end value, so the front keeps opacity 1 until another animation on that
    /// property replaces it.
    /// </summary>
    void Fade(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      var animation = new DoubleAnimation();
      animation.Completed += TransitionCompletedHidePhotoBack;

      animation.From = 0;
      animation.To = 1;
      animation.Duration = timeSpan;
      ImagePhotoFront.BeginAnimation(Image.OpacityProperty, animation);
    }


    /// <summary>
    /// Hides the old picture at once, then slides the new image from the given margin back to zero;
    /// HoldEnd keeps the final zero margin.
    /// </summary>
    void Scroll(Thickness fromValue, Image newImage, TimeSpan timeSpan)
    {
      ImagePhotoBack.Visibility = Visibility.Hidden;

      var toValue = new Thickness(0);
      var animation = new ThicknessAnimation(fromValue, toValue, timeSpan, FillBehavior.HoldEnd);
      animation.Completed += TransitionCompletedHidePhotoBack;

      newImage.BeginAnimation(Image.MarginProperty, animation);
    }

    void ScrollDown(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      // The top margin starts at minus twice the page height, so the image starts above its place
      // and moves down.
      var fromValue = new Thickness(0, -this.ActualHeight * 2, 0, 0);
      Scroll(fromValue, newImage, timeSpan);
    }



    void ScrollUp(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      // The bottom margin starts at minus twice the page height and shrinks to zero.
      var fromValue = new Thickness(0, 0, 0, -this.ActualHeight * 2);
      Scroll(fromValue, newImage, timeSpan);
    }


    void ScrollLeft(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      // A left margin of twice ActualHeight that shrinks to zero.
      var fromValue = new Thickness(this.ActualHeight * 2, 0, 0, 0);
      Scroll(fromValue, newImage, timeSpan);
    }

    void ScrollRight(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      // A right margin of twice ActualHeight that shrinks to zero.
      var fromValue = new Thickness(0, 0, this.ActualHeight * 2, 0);
      Scroll(fromValue, newImage, timeSpan);
    }


    /// <summary>
    /// A white flash: the new image is hidden while a white rectangle fades in over 0.2 s, then
    /// BlitzPartOne_Completed swaps the layers and fades the white out over 0.4 s. The durations
    /// are fixed, so timeSpan has no effect here.
    /// </summary>
    void Blitz(Image oldImage, Image newImage, TimeSpan timeSpan)
    {
      newImage.Visibility = Visibility.Hidden;

      var animation = new DoubleAnimation();

      animation.From = 0;
      animation.To = 1;
      animation.Duration = System.TimeSpan.FromSeconds(0.2);
      RectangleImageForegroundWhite.Opacity = 0;
      RectangleImageForegroundWhite.Visibility = Visibility.Visible;

      animation.Completed += new System.EventHandler(BlitzPartOne_Completed);
      RectangleImageForegroundWhite.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    void BlitzPartOne_Completed(object sender, EventArgs e)
    {
      // Swapped while the screen is fully white, so the change itself is not seen.
      ImagePhotoBack.Visibility = Visibility.Hidden;
      ImagePhotoFront.Visibility = Visibility.Visible;

      var animation = new DoubleAnimation();

      animation.From = 1;
      animation.To = 0;
      animation.Duration = System.TimeSpan.FromSeconds(0.4);
      animation.Completed += TransitionCompletedHidePhotoBack;
      // Hidden again, as it would otherwise take every click at opacity 0.
      animation.Completed += delegate { RectangleImageForegroundWhite.Visibility = Visibility.Hidden; };
      RectangleImageForegroundWhite.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Wipes the new image in through an opacity mask with a transparent and a black stop near the
    /// far end; only black areas of a mask let the image show. Both offsets move toward 0, the
    /// black one starting 0.1 s later, so the edge between them travels along the axis set by angle
    /// with a soft band.
    /// </summary>
    void GradientSlideUpLeft(double angle, Image newImage, TimeSpan timeSpan)
    {
      var leadingGradientStops = new GradientStopCollection();
      GradientStop stop1 = new GradientStop(Colors.Transparent, 0.99999999);
      leadingGradientStops.Add(stop1);
      GradientStop stop2 = new GradientStop(Colors.Black, 1.0);
      leadingGradientStops.Add(stop2);
      newImage.OpacityMask = new LinearGradientBrush(leadingGradientStops, angle);

      DoubleAnimation userAnimationStartOffset = new DoubleAnimation(0.999999, 0, timeSpan);
      stop1.BeginAnimation(GradientStop.OffsetProperty, userAnimationStartOffset);

      // Ends just above 0, past the transparent stop at 0, so everything beyond that point is
      // opaque and the whole image shows; this animation's end also hides the back layer.
      var animation = new DoubleAnimation(1, 0.00000001, timeSpan);
      animation.BeginTime = TimeSpan.FromSeconds(0.1);
      animation.Completed += TransitionCompletedHidePhotoBack;
      stop2.BeginAnimation(GradientStop.OffsetProperty, animation);
    }


    /// <summary>
    /// Counterpart of GradientSlideUpLeft with the stops starting near 0 and moving toward 1, the
    /// black one again 0.1 s behind, so the edge travels the other way along the angle's axis.
    /// </summary>
    void GradientSlideDownRight(double angle, Image newImage, TimeSpan timeSpan)
    {
      var leadingGradientStops = new GradientStopCollection();
      GradientStop stop1 = new GradientStop(Colors.Transparent, 0);
      leadingGradientStops.Add(stop1);
      GradientStop stop2 = new GradientStop(Colors.Black, 0.000001);
      leadingGradientStops.Add(stop2);
      newImage.OpacityMask = new LinearGradientBrush(leadingGradientStops, angle);

      DoubleAnimation userAnimationStartOffset = new DoubleAnimation(0.000001, 1, timeSpan);
      stop1.BeginAnimation(GradientStop.OffsetProperty, userAnimationStartOffset);

      var animation = new DoubleAnimation(0, 0.999999, timeSpan);
      animation.Completed += TransitionCompletedHidePhotoBack;
      animation.BeginTime = TimeSpan.FromSeconds(0.1);
      stop2.BeginAnimation(GradientStop.OffsetProperty, animation);
    }



    #endregion

    #region Properties

    /// <summary>
    /// Reads the selected tile's item through the Grid's Tag; no selection (index -1) gives null,
    /// which every caller checks.
    /// </summary>
    PhotoItem SelectedPhotoItem
    {
      get
      {
        if (PanelPhotos.SelectedIndex >= 0)
        {
          return (PanelPhotos.Children[PanelPhotos.SelectedIndex] as Grid).Tag as PhotoItem;
        }
        else
        {
          return null;
        }
      }
    }

    #endregion


    /// <summary>
    /// The first path button leads to the main menu. Any other pops every later button and lists
    /// that folder without pushing a new one, since its own button stays last.
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
      //User is on root folder and want to go home
      if ((StackPanelNavigation.Children[0] == sender))
      {
        _screensaverTimer.Stop();
        StateNavigator.Navigate(MmcPage.MainMenu);
      }
      else
      {
        //Un-travel elements to selected
        while ((StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] != sender))
        {
          StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
        }

        // The button's Tag holds the folder it stands for, set when the button was pushed.
        PhotoItem item = (PhotoItem)((System.Windows.Controls.Button)sender).Tag;

        AddElementsToPhotosPanel(item, false);
      }
    }

    /// <summary>
    /// Shows the scanning popup and fades it in over 0.3 s; RebuildXml starts only when that fade
    /// completes, so _labelScanning exists when it is written.
    /// </summary>
    private void Scan()
    {
      // A scan that is still running is not started again.
      if ((null != _worker) && _worker.IsBusy)
      {
        return;
      }

      // Old popup content is removed so only the scanning label shows.
      GridPopupContent.Children.Clear();
      this.GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
      this.GridPopup.VerticalAlignment = VerticalAlignment.Center;


      _labelScanning = new Label();
      _labelScanning.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
      _labelScanning.Content = "Scanning - please wait...";
      _labelScanning.FontSize = 30;
      _labelScanning.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
      _labelScanning.HorizontalAlignment = HorizontalAlignment.Center;
      _labelScanning.Margin = new Thickness(2, 2, 2, 2);
      _labelScanning.VerticalAlignment = VerticalAlignment.Center;

      GridPopupContent.Children.Add(_labelScanning);

      // Opacity is set to 0 first, so the fade starts from invisible.
      MakePopupVisibleButLowOpacity();

      DoubleAnimation animation = new DoubleAnimation(0, 1, System.TimeSpan.FromSeconds(0.3));
      animation.Completed += ShowScanPopUpCompleted;
      GridPopup.BeginAnimation(UIElement.OpacityProperty, animation);
      ShowPopupBackground();

    }

    /// <summary>
    /// Dims the page behind the popup to half opacity; HidePopupBackground fades it back out over
    /// 0.4 s.
    /// </summary>
    private void ShowPopupBackground()
    {
      DoubleAnimation animation = new DoubleAnimation(0, 0.5, System.TimeSpan.FromSeconds(0.3));
      RectangleGridPopupBackground.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    private void HidePopupBackground()
    {
      DoubleAnimation animation = new DoubleAnimation(0.5, 0, System.TimeSpan.FromSeconds(0.4));
      RectangleGridPopupBackground.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    private void ShowScanPopUpCompleted(object sender, EventArgs e)
    {
      RebuildXml();
    }

    /// <summary>
    /// Resets the popup after it faded out: the dim rectangle is set back to 0.5 for the next show,
    /// the content is cleared and the label dropped.
    /// </summary>
    private void HidePopupCompleted(object sender, EventArgs e)
    {
      this.GridPopup.Visibility = Visibility.Hidden;
      this.GridPopupBackground.Visibility = Visibility.Hidden;
      RectangleGridPopupBackground.Opacity = 0.5;
      GridPopupContent.Children.Clear();
      _labelScanning = null;
    }

    private void MakePopupVisibleButLowOpacity()
    {
      this.GridPopup.Opacity = 0;
      this.GridPopup.Visibility = Visibility.Visible;
      this.GridPopupBackground.Visibility = Visibility.Visible;
      RectangleGridPopupBackground.Opacity = 0.5;
    }

    /// <summary>
    /// Builds the right-click menu; each item calls the same method a remote key or popup button
    /// uses.
    /// </summary>
    private ContextMenu MakeContextMenu()
    {
      var contextMenu = Utility.GetContextMenu();

      var menuStartSlideShow = Utility.MakeMenuItem("Start slideshow");
      menuStartSlideShow.Click += (object sender, RoutedEventArgs e) => { StartSlideShow(); };
      contextMenu.Items.Add(menuStartSlideShow);

      Utility.ContextMenuAddSpacer(contextMenu);

      var menuOpenFolder = Utility.MakeMenuItem("Open folder");
      menuOpenFolder.Click += (object sender, RoutedEventArgs e) => { OpenFolder(); };
      contextMenu.Items.Add(menuOpenFolder);

      var menuScan = Utility.MakeMenuItem("Scan for new photos");
      menuScan.Click += (object sender, RoutedEventArgs e) => { Scan(); };
      contextMenu.Items.Add(menuScan);

      var menuScreensaver = Utility.MakeMenuItem("Start screensaver");
      menuScreensaver.Click += (object sender, RoutedEventArgs e) => { StartScreenSaver(); };
      contextMenu.Items.Add(menuScreensaver);

      Utility.ContextMenuAddSpacer(contextMenu);

      var itemMenu = Utility.MakeMenuItem("Main menu");
      itemMenu.Click += (object sender, RoutedEventArgs e) =>
      {
        // Stops the screensaver wait before leaving, so it cannot open the screensaver after the
        // page is left.
        _screensaverTimer.Stop();
        StateNavigator.Navigate(MmcPage.MainMenu);
      };
      contextMenu.Items.Add(itemMenu);

      var itemMinimize = Utility.MakeMenuItem("Minimize");
      itemMinimize.Click += (object sender, RoutedEventArgs e) =>
      {
        StateNavigator.Minimize();
      };
      contextMenu.Items.Add(itemMinimize);

      var itemExit = Utility.MakeMenuItem("Exit");
      itemExit.Click += (object sender, RoutedEventArgs e) =>
      {
        StateNavigator.Exit();
      };
      contextMenu.Items.Add(itemExit);

      return contextMenu;
    }

    /// <summary>
    /// Collects the FileName of every file in the whole tree, not just the folder shown, and hands
    /// the list to the screensaver. It reads _root, so it needs a loaded or scanned tree.
    /// </summary>
    private void StartScreenSaver()
    {
      _screensaverTimer.Stop();
      var fileList = (from item in _root.AsFileList() where item.IsFile select item.FileName).ToList();
      StateNavigator.NavigateToScreensaver(fileList);
    }

    /// <summary>
    /// Does nothing when no tile is selected.
    /// </summary>
    private void OpenFolder()
    {
      var selectedPhotoItem = SelectedPhotoItem;

      if (null != selectedPhotoItem)
      {
        Utility.OpenFolder(selectedPhotoItem.FolderName);
      }
    }

    /// <summary>
    /// A selected folder plays its direct photo files from the start; a selected photo plays the
    /// files of the folder on the last path button, beginning at that photo. The list follows the
    /// folder's stored child order, not the panel's date sort.
    /// </summary>
    private void StartSlideShow()
    {
      var selectedPhotoItem = SelectedPhotoItem;

      if (null != selectedPhotoItem)
      {
        _screensaverTimer.Stop();

        var imageItemList = new List<PhotoItem>();

        if (selectedPhotoItem.IsFolder)
        {
          imageItemList = (from item in selectedPhotoItem.Children where item.IsFile select item).ToList();
          _slideShowIndex = 0;
        }
        else
        {
          if (this.StackPanelNavigation.Children.Count > 0)
          {
            var lastPanel = StackPanelNavigation.Children[this.StackPanelNavigation.Children.Count - 1] as Button;
            var folderItem = lastPanel.Tag as PhotoItem;

            var counter = 0;
            foreach (var item in folderItem.Children.Where(i => i.IsFile))
            {
              if (item == selectedPhotoItem)
              {
                // The selected photo's position among the folder's files, used as the start of the
                // slideshow.
                _slideShowIndex = counter;
              }

              imageItemList.Add(item);

              counter++;
            }
          }
        }

        _slideShowList = new PhotoItem() { Children = imageItemList };

        // Shows the first photo at once instead of after five seconds; the timer then takes over.
        SlideShowTimer_Tick(null, null);

        _slideShowTimer.Start();
      }
    }

    #region Page

    /// <summary>
    /// Starts the page: the screensaver wait comes from configuration (5 minutes gives 1000 * 60 *
    /// 5 = 300000 ms), input handling is subscribed and the wait begins.
    /// </summary>
    public void Start()
    {
      _screensaverTimer.Interval = 1000 * 60 * StateNavigator.Configuration.ScreensaverWaitMinutes;

      StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
      LabelXOfY.Content = "";

      _screensaverTimer.Start();
    }

    public void Stop()
    {
      _screensaverTimer.Stop();
    }

    /// <summary>
    /// Returns true while the commands popup animates and keeps only the latest key for replay.
    /// When not animating it clears any stored key, so an old key is not replayed later.
    /// </summary>
    private bool IsAnimating(MediaCenterButton key)
    {
      if (_animating)
      {
        _lastKeyPressedWhileAnimating = key;
        return true;
      }
      else
      {
        if (_lastKeyPressedWhileAnimating != MediaCenterButton.None) { _lastKeyPressedWhileAnimating = MediaCenterButton.None; }
      }
      return false;
    }


    /// <summary>
    /// Every key first restarts the screensaver wait; then the first matching state takes the key,
    /// in this order: popup animation, scan popup, commands popup, slideshow, full-screen photo,
    /// and last the tile panel.
    /// </summary>
    private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
    {
      _screensaverTimer.Stop();

      _screensaverTimer.Start();

      if (IsAnimating(e.Button))
      {
        return;
      }

      // While scanning only Clear or Back act: they cancel the worker and go back, and every other
      // key is ignored. The worker's completion handler still runs after a cancel and saves the
      // tree as far as the walk got.
      if (this.GridPopup.Visibility == Visibility.Visible)
      {
        if ((e.Button == MediaCenterButton.Clear) || (e.Button == MediaCenterButton.Back))
        {
          if ((null != _worker) && _worker.IsBusy)
          {
            _worker.CancelAsync();
          }

          GoBack();
        }
        return;
      }

      // While the commands popup is open, Clear, Back or Up close it and other keys are ignored
      // here.
      if (this.GridPhotoPopupCommands.Visibility == Visibility.Visible)
      {
        if ((e.Button == MediaCenterButton.Clear) || (e.Button == MediaCenterButton.Back) || (e.Button == MediaCenterButton.Up))
        {
          HidePhotoPopupCommands();
        }

        return;
      }

      if (_slideShowTimer.Enabled)
      {
        // After a tick the index already points past the shown photo, so stepping back 2 shows the
        // previous one. Example: showing photo 4 leaves index 5; 5 - 2 = 3, the tick shows 3 and
        // sets 4. At index 0 or 1 nothing is subtracted.
        if (e.Button == MediaCenterButton.Left)
        {
          if (_slideShowIndex > 1)
          {
            _slideShowIndex -= 2;
          }
          // Stopping and restarting the timer gives the new photo a full five seconds.
          _slideShowTimer.Stop();
          SlideShowTimer_Tick(null, null);
          _slideShowTimer.Start();
        }
        else if (e.Button == MediaCenterButton.Right)
        {
          // Right simply shows the next photo early.
          _slideShowTimer.Stop();
          SlideShowTimer_Tick(null, null);
          _slideShowTimer.Start();
        }
        else if ((e.Button == MediaCenterButton.Clear) || (e.Button == MediaCenterButton.Back))
        {
          // Back ends the slideshow, hides and clears both layers, then resumes the screensaver
          // wait.
          _slideShowTimer.Enabled = false;
          ImagePhotoFront.Visibility = Visibility.Hidden;
          ImagePhotoBack.Visibility = Visibility.Hidden;
          RectangleImageBackground.Visibility = Visibility.Hidden;
          ImagePhotoBack.Source = null;
          ImagePhotoFront.Source = null;

          _screensaverTimer.Start();
          return;
        }

        // Any key that keeps the slideshow running, including keys with no action, stops the
        // screensaver wait that was just restarted.
        _screensaverTimer.Stop();
      }
      else if (ImagePhotoFront.Visibility == Visibility.Visible)
      {
        // Full-screen view without slideshow: Left and Right move the panel selection and show the
        // photo there when it is a file, a folder tile leaving the old picture on screen; Play
        // starts a slideshow; any other key closes the view.
        if (e.Button == MediaCenterButton.Left)
        {
          PanelPhotos.MoveLeft(false);

          var selectedPhotoItem = SelectedPhotoItem;
          if ((null != selectedPhotoItem) && (selectedPhotoItem.IsFile))
          {
            ShowPhoto(selectedPhotoItem, true);
          }
        }
        else if (e.Button == MediaCenterButton.Right)
        {
          PanelPhotos.MoveRight(false);

          var selectedPhotoItem = SelectedPhotoItem;
          if ((null != selectedPhotoItem) && (selectedPhotoItem.IsFile))
          {
            ShowPhoto(selectedPhotoItem, false);
          }
        }
        else if (e.Button == MediaCenterButton.Play)
        {
          StartSlideShow();
        }
        else
        {
          ImagePhotoFront.Visibility = Visibility.Hidden;
          ImagePhotoBack.Visibility = Visibility.Hidden;
          RectangleImageBackground.Visibility = Visibility.Hidden;
          ImagePhotoBack.Source = null;
          ImagePhotoFront.Source = null;
        }
      }
      else
      {
        // Browsing tiles: Back leaves the folder, Left and Right move the selection, Down opens
        // the commands popup, Enter or Space opens the item and Play starts a slideshow.
        if ((e.Button == MediaCenterButton.Clear) || (e.Button == MediaCenterButton.Back))
        {
          GoBack();
        }
        else if (e.Button == MediaCenterButton.Left)
        {
          PanelPhotos.MoveLeft(false);
        }
        else if (e.Button == MediaCenterButton.Right)
        {
          PanelPhotos.MoveRight(false);
        }
        else if (e.Button == MediaCenterButton.Down)
        {
          ShowPhotoPopupCommands();
        }
        else if ((e.Button == MediaCenterButton.Enter) || (e.Button == MediaCenterButton.Space))
        {
          SelectedItemProcessEnter();
        }
        else if (e.Button == MediaCenterButton.Play)
        {
          StartSlideShow();
        }
      }
    }

    /// <summary>
    /// Opens the commands popup for the selected item. _animating is set before the bounce-in and
    /// cleared in its completion callback, so keys pressed meanwhile are held by IsAnimating and
    /// the latest one replayed.
    /// </summary>
    private void ShowPhotoPopupCommands()
    {
      _screensaverTimer.Stop();

      var selectedPhotoItem = SelectedPhotoItem;

      if (null != selectedPhotoItem)
      {
        _animating = true;
        GridPhotoPopupCommands.Visibility = Visibility.Visible;

        //Title
        LabelPopupCommandsTitle.Content = selectedPhotoItem.Title;

        //Information
        StackPanelPhotoPopupInfo.Width = this.ActualWidth * 0.4;
        // Reuses the side panel's text; Trim drops its trailing line break before the exposure
        // lines are added.
        TextBlockPhotoPopupInfo.Text = TextBlockPhotoInfo.Text.Trim();
        if (selectedPhotoItem.IsFile)
        {
          TextBlockPhotoPopupInfo.Text += Environment.NewLine
            + (selectedPhotoItem.IsoSpeed.HasValue ? "Iso speed: " + selectedPhotoItem.IsoSpeed.ToString() + Environment.NewLine : string.Empty)
            + (selectedPhotoItem.ExposureTime.HasValue ? "Exposure time: " + selectedPhotoItem.ExposureTime.ToString() + Environment.NewLine : string.Empty)
            + (selectedPhotoItem.LensAperture.HasValue ? "Lens aperture: " + selectedPhotoItem.LensAperture.ToString() + Environment.NewLine : string.Empty)
            + (string.IsNullOrEmpty(selectedPhotoItem.CreationSoftware) ? string.Empty : "Creation software: " + selectedPhotoItem.CreationSoftware);

          StackPanelPhotoPopupImage.Visibility = Visibility.Visible;
          // Files also get a full preview, capped at 70% of the page height and 40% of its width;
          // folders hide the preview.
          ImagePhotoPopup.Source = selectedPhotoItem.LoadPhotoAsBitmapImage();
          ImagePhotoPopup.MaxHeight = this.ActualHeight * 0.7;
          ImagePhotoPopup.MaxWidth = this.ActualWidth * 0.4;
        }
        else
        {
          StackPanelPhotoPopupImage.Visibility = Visibility.Hidden;
        }

        // The popup starts one page height plus 50 above its place (top margin -(H + 50), bottom
        // margin H) and bounces to a margin of 50 on every side. For an 800-high page that is top
        // -850 and bottom 800.
        var popupInFromValue = new Thickness(50, -(this.ActualHeight + 50), 50, this.ActualHeight);
        var popupInToValue = new Thickness(50);
        new AnimationHelper().AnimateThicknessBounce(GridPhotoPopupCommands, popupInFromValue, popupInToValue, false,
          delegate
          {
            _animating = false;
            FireLastKeyPressedWhileAnimating();
          });

        ButtonPhotoPopupCommandsClose.FocusWhenReady();
      }
    }

    /// <summary>
    /// Replays the key held during the animation. Up while the popup is open closes it directly;
    /// any other key goes through the normal handler as a keyboard key, where IsAnimating now
    /// clears the stored key.
    /// </summary>
    private void FireLastKeyPressedWhileAnimating()
    {
      if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
      {
        if ((GridPhotoPopupCommands.Visibility == Visibility.Visible) && (_lastKeyPressedWhileAnimating == MediaCenterButton.Up))
        {
          HidePhotoPopupCommands();
          return;
        }

        var args = new RemoteControlEventArgs(_lastKeyPressedWhileAnimating, RemoteControl.InputDevice.Key);
        RemoteOrKeyboard_ButtonPressed(null, args);
      }
    }


    /// <summary>
    /// Slides the popup back to the same offscreen margin used on the way in over 0.3 s, then hides
    /// it; postEvent, when given, runs after that.
    /// </summary>
    private void HidePhotoPopupCommands(EventHandler postEvent)
    {
      var popupOutValue = new Thickness(50, -(this.ActualHeight + 50), 50, this.ActualHeight);

      var animation = new ThicknessAnimation(popupOutValue, System.TimeSpan.FromSeconds(0.3));
      animation.Completed += HidePhotoPopupCommandsCompleted;

      if (null != postEvent)
      {
        animation.Completed += postEvent;
      }

      GridPhotoPopupCommands.BeginAnimation(Grid.MarginProperty, animation);
    }

    void HidePhotoPopupCommandsCompleted(object sender, EventArgs e)
    {
      GridPhotoPopupCommands.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Ignored while the popup is still sliding in, so a close request cannot interrupt the bounce.
    /// </summary>
    private void HidePhotoPopupCommands()
    {
      if (!_animating)
      {
        HidePhotoPopupCommands(null);
      }
    }
    #endregion

    /// <summary>
    /// Enter on a photo opens it full screen; on a folder it lists the folder's children and pushes
    /// its path button.
    /// </summary>
    private void SelectedItemProcessEnter()
    {
      var selectedPhotoItem = SelectedPhotoItem;

      if (null != selectedPhotoItem)
      {
        if (selectedPhotoItem.IsFile)
        {
          ShowPhoto(selectedPhotoItem, true);
        }
        else
        {
          AddElementsToPhotosPanel(selectedPhotoItem, true);
        }
      }
    }

    /// <summary>
    /// At the root, with only the menu and root buttons or fewer, Back goes to the main menu.
    /// Deeper, the current folder's button is popped, the parent is listed, and the folder just
    /// left is selected in it.
    /// </summary>
    private void GoBack()
    {
      if (StackPanelNavigation.Children.Count <= 2)
      {
        _screensaverTimer.Stop();
        StateNavigator.Navigate(MmcPage.MainMenu);
      }
      else
      {
        //Get last element (for selecting during restore)
        PhotoItem selectedItem = (PhotoItem)((Button)StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1]).Tag;

        //Remove last element (is the current element)
        StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);

        if (StackPanelNavigation.Children.Count == 1)
        {
          AddElementsToPhotosPanel(_root, false, selectedItem);
          return;
        }

        // The new last button is the parent folder, and its Tag gives the items to list.
        var lastChild = StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1];

        var btnNavi = lastChild as Button;

        if (null != btnNavi)
        {
          AddElementsToPhotosPanel((PhotoItem)btnNavi.Tag, false, selectedItem);
        }

      }
    }



    /// <summary>
    /// Reads the cache when the file exists; otherwise a rebuild runs as it would during a scan.
    /// </summary>
    private void LoadPhotosXml()
    {
      if (File.Exists(PhotoItem.CacheXmlFile))
      {
        _root = DeserializePhotos();
      }
      else
      {
        RebuildXml();
      }
    }

    /// <summary>
    /// Parses the cache with DTD processing prohibited and no resolver, so the file cannot pull in
    /// external entities. The reader is closed also when parsing fails.
    /// </summary>
    public static PhotoItem DeserializePhotos()
    {
      var reader = new Xml.XmlSerializer(typeof(PhotoItem));
      using (System.IO.TextReader file = new System.IO.StreamReader(PhotoItem.CacheXmlFile))
      {
        var xmlReader = System.Xml.XmlReader.Create(file, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null });
        return (PhotoItem)reader.Deserialize(xmlReader);
      }
    }

    /// <summary>
    /// Writes _root over the cache file.
    /// </summary>
    private void SavePhotosXml()
    {
      var writer = new Xml.XmlSerializer(typeof(PhotoItem));
      var file = new StreamWriter(PhotoItem.CacheXmlFile);
      writer.Serialize(file, _root);
      file.Close();
    }

    /// <summary>
    /// Cached after the first count. 0 means not yet counted. RebuildXml sets it to the number of
    /// new files, the ones the scan makes thumbnails for.
    /// </summary>
    public int TotalCount
    {
      get
      {
        // When the scan found no new files _totalCount is 0, and this counts every file of the
        // tree instead.
        if (_totalCount < 1)
        {
          _totalCount = _root.AsFileList().Count;
        }

        return _totalCount;
      }
    }

    /// <summary>
    /// Scans the source folders into a new tree. Files that were already known in the old tree keep
    /// their cached data, and only new files get a thumbnail in the background. _labelScanning must
    /// already exist, so Scan has to run first.
    /// </summary>
    public void RebuildXml()
    {
      // Stopped so the screensaver cannot open during the scan; worker_RunWorkerCompleted starts
      // it again.
      _screensaverTimer.Stop();
      if (null != _root)
      {
        // Taken before _root is replaced; with AutoScan this is the tree just read from the cache.
        _oldItems = _root.AsList().Where(i => i.IsFile).ToList();
      }
      else
      {
        _oldItems = new List<PhotoItem>();
      }

      var photoItems = BaseItem<PhotoItem>.GetFileList(StateNavigator.Configuration.Photos.FileTypes, StateNavigator.Configuration.Photos.SourceFolders);

      // The new tree is built from the configured file types and source folders, with a root
      // titled "Photos".
      _root = BaseItem<PhotoItem>.BuildTree(photoItems, "Photos");
      // Counts files whose FileName is not in _oldItems, the ones that need thumbnails. Example:
      // 120 files with 100 known gives 20, so progress reads "1 of 20" up to "20 of 20".
      _totalCount = _root.AsFileList().Count(i => !_oldItems.Any(oi => oi.FileName == i.FileName));

      _labelScanning.Content = "Creating thumbnails - please wait...";

      // A new worker for each scan, with progress and cancel enabled; started from the UI thread,
      // it raises ProgressChanged and RunWorkerCompleted on that thread, so those handlers may
      // update controls.
      _worker = new BackgroundWorker();
      _worker.DoWork += worker_DoWork;
      _worker.WorkerReportsProgress = true;
      _worker.WorkerSupportsCancellation = true;
      _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
      _worker.ProgressChanged += worker_ProgressChanged;
      _worker.RunWorkerAsync();

    }

    /// <summary>
    /// The running count travels in ProgressPercentage; it is not a percentage.
    /// </summary>
    void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      var counter = e.ProgressPercentage;
      _labelScanning.Content = string.Format("Creating thumbnails {0} of {1}  - please wait...", counter, TotalCount);
    }

    /// <summary>
    /// Runs on a worker thread and fills _root in place; the count is passed by ref so it carries
    /// across recursive calls.
    /// </summary>
    void worker_DoWork(object sender, DoWorkEventArgs e)
    {
      int counter = 0;
      CacheAllImages(_root, ref counter);
    }

    /// <summary>
    /// Runs after the walk ends or is cancelled. The tree is saved, and when the scan popup is
    /// still open the tree is read back from the saved file, the popup fades out, and on completion
    /// the popup resets and the navigation rebuilds from the new root.
    /// </summary>
    void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      _oldItems = new List<PhotoItem>();
      SavePhotosXml();

      if (this.GridPopup.Visibility == Visibility.Visible)
      {
        LoadPhotosXml();

        DoubleAnimation animation = new DoubleAnimation(1, 0, System.TimeSpan.FromSeconds(0.4));
        animation.Completed += HidePopupCompleted;
        animation.Completed += InitializeNavigation;
        GridPopup.BeginAnimation(UIElement.OpacityProperty, animation);
        HidePopupBackground();
      }
      _screensaverTimer.Start();
    }



    /// <summary>
    /// Depth-first walk of the tree. A known file copies its thumbnail name and metadata from the
    /// old entry with the same FileName; a new file gets a thumbnail through MakeImageCache. Cancel
    /// is checked before each child, and returning from a nested folder lets the parent loop see
    /// the same flag and return too.
    /// </summary>
    private void CacheAllImages(PhotoItem item, ref int count)
    {
      foreach (var subItem in item.Children)
      {
        if (_worker.CancellationPending)
        {
          return;
        }

        if (subItem.IsFile)
        {
          var oldItem = _oldItems.Where(oi => oi.FileName == subItem.FileName).FirstOrDefault();

          if (null != oldItem)
          {
            subItem.ThumbnailImageFileName = oldItem.ThumbnailImageFileName;
            subItem.CameraModel = oldItem.CameraModel;
            subItem.CreationSoftware = oldItem.CreationSoftware;
            subItem.DateTaken = oldItem.DateTaken;
            subItem.ExposureTime = oldItem.ExposureTime;
            subItem.FileSize = oldItem.FileSize;
            subItem.Height = oldItem.Height;
            subItem.IsoSpeed = oldItem.IsoSpeed;
            subItem.LensAperture = oldItem.LensAperture;
            subItem.Orientation = oldItem.Orientation;
            subItem.SizeInBytes = oldItem.SizeInBytes;
            subItem.Width = oldItem.Width;
          }
          else
          {
            MakeImageCache(subItem, ref count);
          }
        }
        else
        {
          CacheAllImages(subItem, ref count);
        }
      }
    }

    /// <summary>
    /// Counts and reports before saving, so a file whose thumbnail fails is still counted; its
    /// exception is swallowed and the walk goes on.
    /// </summary>
    private void MakeImageCache(PhotoItem item, ref int count)
    {
      try
      {
        count++;
        _worker.ReportProgress(count);
        item.SaveThumbNailImageAndMetaInformation(PhotoItem.CacheFolder);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Deletes each file directly in the cache folder, skipping any that can't be deleted;
    /// subfolders are left alone.
    /// </summary>
    private void ClearPhotoCache()
    {
      if (System.IO.Directory.Exists(PhotoItem.CacheFolder))
      {
        var files = Directory.GetFiles(PhotoItem.CacheFolder);

        foreach (var file in files)
        {
          try
          {
            File.Delete(file);
          }
          catch { }
        }
      }
    }


    private void ButtonPhotoPopupCommandsClose_Click(object sender, RoutedEventArgs e)
    {
      HidePhotoPopupCommands();
    }

    /// <summary>
    /// With the close button focused, Up closes the popup; during the bounce the key is stored for
    /// replay instead.
    /// </summary>
    private void ButtonPhotoPopupCommandsClose_KeyDown(object sender, KeyEventArgs e)
    {
      if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key))) return;

      if (e.Key == Key.Up)
      {
        HidePhotoPopupCommands();
      }
    }





    /// <summary>
    /// Finds the child of root titled group, creating it when missing, then adds item unless that
    /// same object is already there. Items are shared with _root by reference.
    /// </summary>
    private void AddToOrMakeElement(PhotoItem root, PhotoItem item, string group)
    {
      var groupItem = root.Children.Find(p => p.Title == group);

      if (null == groupItem)
      {
        groupItem = new PhotoItem(group);
        root.Children.Add(groupItem);
      }

      if (!groupItem.Children.Contains(item))
      {
        groupItem.Children.Add(item);
      }
    }

    /// <summary>
    /// Groups every photo of the tree into folders titled with the year and the current culture's
    /// month name, such as "2021 - March". The new root is pushed onto the path, so Back returns to
    /// the folder listed before.
    /// </summary>
    private void ButtonGroupByYearAndMonth_Click(object sender, RoutedEventArgs e)
    {
      var newRoot = new PhotoItem("By year and month");

      // Sorted by date so each group receives its photos in time order.
      var fileItems = (from PhotoItem element in _root.AsFileList() where element.IsFile orderby element.DateTaken select element);

      foreach (var photoItem in fileItems)
      {
        var year = photoItem.DateTaken.Year.ToString();
        var month = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(photoItem.DateTaken.Month);

        AddToOrMakeElement(newRoot, photoItem, year + " - " + month);
      }

      HidePhotoPopupCommands();
      AddElementsToPhotosPanel(newRoot, true);
    }
    /// <summary>
    /// Titles are zero-padded year-month-day, such as 2021-03-07, so the panel's title sort matches
    /// date order.
    /// </summary>
    private void ButtonGroupByDate_Click(object sender, RoutedEventArgs e)
    {
      var newRoot = new PhotoItem("By date");

      var fileItems = (from PhotoItem element in _root.AsFileList() where element.IsFile orderby element.DateTaken select element);

      foreach (var photoItem in fileItems)
      {
        var date = string.Format("{0}-{1:00}-{2:00}", photoItem.DateTaken.Year, photoItem.DateTaken.Month, photoItem.DateTaken.Day);
        AddToOrMakeElement(newRoot, photoItem, date);
      }

      HidePhotoPopupCommands();
      AddElementsToPhotosPanel(newRoot, true);
    }

    /// <summary>
    /// Closes the popup and opens the selected item as Enter would.
    /// </summary>
    private void ButtonPopupViewFullScreen_Click(object sender, RoutedEventArgs e)
    {
      HidePhotoPopupCommands();
      SelectedItemProcessEnter();
    }

    private void ButtonPopupOpenFolder_Click(object sender, RoutedEventArgs e)
    {
      OpenFolder();
    }
  }
}
