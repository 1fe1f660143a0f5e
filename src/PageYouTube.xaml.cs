/*
 * Drives a page that browses a tree of video items, plays them in a file player or an embedded
 * browser, and keeps a saved playlist that also serves as a download queue. Remote or keyboard
 * presses enter through RemoteOrKeyboard_ButtonPressed, which hands each one to whichever overlay
 * is showing (popup, browser player, playlist, command panel) or else to the tile panel and its
 * breadcrumb of navigation buttons. Downloads run one at a time on a BackgroundWorker; on success
 * the item joins the downloads list saved as XML, and StartDownloadOfNextFile picks the next
 * playlist entry with no file on disk. Playlist playback moves through _playlistIndex, either on a
 * timer sized from the video duration or through the VideoEnded callback, and can repeat or end in
 * a timed shutdown. Slide animations set _animating, and the last key pressed meanwhile is
 * replayed when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using MultiMediaCenter.RemoteControl;

namespace MultiMediaCenter
{
  public partial class PageYouTube : Page
  {
    /// <summary>
    /// The finish action is read back by comparing ButtonPlaylistFinishedAction.Content with these
    /// exact strings, so the button text and these constants must stay identical.
    /// </summary>
    private const string ActionNone = "Finished action: None";
    private const string ActionShutdown = "Finished action: Shutdown";
    private const string ActionRepeat = "Finished action: Repeat";

    /// <summary>
    /// Ticks once a second while the shutdown countdown popup is showing; its Tick handler is
    /// replaced on each new countdown.
    /// </summary>
    private System.Windows.Forms.Timer _shutDownTimer;
    /// <summary>
    /// Holds the handler currently attached to _shutDownTimer, so a later countdown can detach it
    /// before attaching a new one bound to its own label; removing a null handler does nothing.
    /// </summary>
    private EventHandler _shutDownTimerTick;
    private int _shutdownSeconds;
    /// <summary>
    /// Finish flags copied from the finished-action button when Play or Download is pressed and
    /// cleared by VideoEnded; at most one is set, since both come from the same button text.
    /// </summary>
    private bool _repeatWhenDone;
    private bool _shutdownWhenDone;
    /// <summary>
    /// Top of the tree shown in the tile panel; replaced as a whole by the downloads list, the four
    /// feed lists or a search page.
    /// </summary>
    private YouTubeItem _root;
    private List<YouTubeItem> _oldItems = new List<YouTubeItem>();
    private string _orientation = string.Empty;
    /// <summary>
    /// True while the command panel or the playlist is sliding in; key input is then parked in
    /// _lastKeyPressedWhileAnimating instead of being acted on.
    /// </summary>
    private bool _animating;
    private MediaCenterButton _lastKeyPressedWhileAnimating;
    private int _totalCount;
    private Label _labelScanning;
    /// <summary>
    /// Non-null exactly while a download is in progress; DownloadYouTubeVideo and the completion
    /// handler treat null as the sign that the queue is idle.
    /// </summary>
    private BackgroundWorker _worker;
    private System.Windows.Forms.Timer _screensaverTimer;
    private System.Windows.Forms.Timer _playlistTimer;
    /// <summary>
    /// The item the worker is filling; worker_DoDownload reads this field directly, and playlist
    /// rows compare their file name with it to mark the active download.
    /// </summary>
    private YouTubeItem _downloadingItem;
    /// <summary>
    /// Items whose files were downloaded, written to YouTubeItem.DownloadFileList after each
    /// change.
    /// </summary>
    private YouTubeItem _downloadedVideos;
    /// <summary>
    /// Saved playlist; the order of its Children is both the play order and the download queue, and
    /// ListBoxPlaylist shows them in that same order, so list box indexes and child indexes match.
    /// </summary>
    private YouTubeItem _playlist;
    /// <summary>
    /// Position in _playlist.Children of the entry being played; advanced by PlaylistTimer_Tick and
    /// set to -1 to restart a repeat.
    /// </summary>
    private int _playlistIndex;
    private PlaylistMode _playlistMode = PlaylistMode.Play;
    /// <summary>
    /// Zero-based offset of the shown search page, in steps of 25; the search call receives it plus
    /// one, so the second page starts at 26.
    /// </summary>
    private int _searchIndex;

    /// <summary>
    /// Sets up the context menu, handlers and timers; the screensaver interval is only set in
    /// Start, and the shutdown timer ticks every 1000 ms for the countdown.
    /// </summary>
    public PageYouTube()
    {
      InitializeComponent();
      ContextMenu = MakeContextMenu();

      Loaded += PageYouTube_Loaded;

      PanelYouTubeVideos.SelectedIndexChanged += PanelYouTubeVideos_SelectedIndexChanged;

      _screensaverTimer = new System.Windows.Forms.Timer();
      _screensaverTimer.Tick += ScreenSaverTimer_Tick;
      _shutDownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
    }

    /// <summary>
    /// Fires after the idle interval set in Start; every key press stops and restarts this timer,
    /// so it only fires after that long without input.
    /// </summary>
    private void ScreenSaverTimer_Tick(object sender, EventArgs e)
    {
      StartScreenSaver();
    }

    /// <summary>
    /// Refreshes the position label and the info text for the tile now selected. For a video it
    /// formats title, duration, date, optional size, views and rating, and the size line appears
    /// only when FileSize is above zero. For a folder it counts the direct children that are files
    /// and treats the rest as folders.
    /// </summary>
    private void PanelYouTubeVideos_SelectedIndexChanged(object sender, RoutedEventArgs e)
    {
      var selectedItemTag = SelectedYouTubeItem;
      if (selectedItemTag != null)
      {
        // SelectedIndex is zero-based, so the third of ten tiles shows 3 of 10.
        LabelXOfY.Content = string.Format("{0} of {1}", PanelYouTubeVideos.SelectedIndex + 1, PanelYouTubeVideos.Children.Count);
        if (selectedItemTag.IsFile)
        {
          TextBlockYouTubeVideoInfo.Text = (string.Format("Title: {1}{0}" +
                                                          "Duration: {2}{0}" +
                                                          "Published: {3}{0}" +
                                                          "{4}" +
                                                          "View count: {5:#,###,###.##}{0}" +
                                                          "Rating: {6} ({7:#,###,###.##} votes)", Environment.NewLine,
                                                           selectedItemTag.Title,
                                                           selectedItemTag.DurationForDisplay,
                                                           selectedItemTag.PublishedDate,
                                                           selectedItemTag.FileSize > 0 ? "File size: " + selectedItemTag.FileSizeForDisplay + Environment.NewLine : "",
                                                           selectedItemTag.ViewCount,
                                                           selectedItemTag.Rating,
                                                           selectedItemTag.RatingCount));
        }
        else
        {
          int fileCount = selectedItemTag.Children.Where(i => i.IsFile).Count();
          int folderCount = selectedItemTag.Children.Count - fileCount;
          
          TextBlockYouTubeVideoInfo.Text = string.Empty;
          
          if (folderCount > 0)
          {
            if (folderCount == 1)
            {
              TextBlockYouTubeVideoInfo.Text = "Folder contains one folder";
            }
            else
            {
              TextBlockYouTubeVideoInfo.Text = "Folder contains " + folderCount + " folders";
            }
          }

          // When the folder part already produced text, the video part is joined with and instead
          // of starting a new sentence; a folder with no children leaves the text empty.
          var info = "Folder contains ";
          if (TextBlockYouTubeVideoInfo.Text.Length > 0)
          {
            info = " and ";
          }

          if (fileCount > 0)
          {
            if (fileCount == 1)
            {
              TextBlockYouTubeVideoInfo.Text += info + " one video";
            }
            else
            {
              TextBlockYouTubeVideoInfo.Text += info + fileCount + " videos";
            }
          }
        }
        StackPanelYouTubeVideoInfo.Visibility = Visibility.Visible;
      }
      else
      {
        // With no selection, which happens when the shown folder is empty, the info panel is
        // hidden.
        LabelXOfY.Content = "No elements";
        StackPanelYouTubeVideoInfo.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Builds the tree only on the first load, since _root stays set afterwards and later loads
    /// keep the current browsing position. Saved downloads take priority; the most-popular feed is
    /// loaded only when none are listed.
    /// </summary>
    private void PageYouTube_Loaded(object sender, RoutedEventArgs e)
    {
      if (_root == null)
      {
        _downloadedVideos = LoadDownloadedFileList();
        if (_downloadedVideos.Children.Count > 0)
        {
          _root = _downloadedVideos;
        }
        else
        {
          _root = new YouTubeItem("Most popular") { Children = YouTubeItem.LoadMostPopularVideos() };
        }
        InitializeNavigation();
      }
    }

    /// <summary>
    /// Reads the saved downloads list and drops entries whose files are gone. Only names longer
    /// than 2 characters are checked, so entries with an empty or very short FileName stay. Removal
    /// goes by VideoId, so every entry sharing the id of a missing file is removed with it. Without
    /// a saved file an empty list titled My downloads is returned.
    /// </summary>
    private YouTubeItem LoadDownloadedFileList()
    {
      if (File.Exists(YouTubeItem.DownloadFileList))
      {
        var downloadedVideos = DeserializeYouTubeItems(YouTubeItem.DownloadFileList);
        var filesNotFound = (from i in downloadedVideos.Children where (i.FileName.Length > 2 && !File.Exists(i.FileName)) select i.VideoId).ToList();
        foreach (var videoId in filesNotFound)
        {
          string id = videoId;
          downloadedVideos.Children.RemoveAll(p => (p.VideoId == id));
        }
        return downloadedVideos;
      }
      return new YouTubeItem("My downloads");
    }

    /// <summary>
    /// Reads one YouTubeItem tree from XML; the reader is disposed by the using block. A missing or
    /// malformed file throws, and LoadPlayList catches that.
    /// </summary>
    public static YouTubeItem DeserializeYouTubeItems(string fileName)
    {
      XmlSerializer deserializer = new XmlSerializer(typeof(YouTubeItem));
      using (TextReader textReader = new StreamReader(fileName))
      {
        var youTubeItems = (YouTubeItem)deserializer.Deserialize(textReader);
        return youTubeItems;
      }
    }

    /// <summary>
    /// Writes _downloadedVideos over DownloadFileList, replacing any earlier content; it is called
    /// after each add or removal so the list on disk follows memory.
    /// </summary>
    private void SaveDownloadedFileList()
    {
      XmlSerializer serializer = new XmlSerializer(typeof(YouTubeItem));
      TextWriter textWriter = new StreamWriter(YouTubeItem.DownloadFileList);
      serializer.Serialize(textWriter, _downloadedVideos);
      textWriter.Close();
    }

    /// <summary>
    /// Rebuilds the breadcrumb from scratch: index 0 becomes the Menu button, backed by an empty
    /// item, and index 1 the root. GoBack and NavigationButton_Click rely on that layout. The first
    /// call briefly leaves an empty panel, which the root call then clears and refills.
    /// </summary>
    private void InitializeNavigation()
    {
      StackPanelNavigation.Children.Clear();
      AddElementsToYouTubePanel(new YouTubeItem() { Title = "Menu", Children = new List<YouTubeItem>() }, true);
      AddElementsToYouTubePanel(_root, true);
    }

    /// <summary>
    /// Event-shaped wrapper so InitializeNavigation can be attached to an animation's Completed
    /// event.
    /// </summary>
    private void InitializeNavigation(object sender, EventArgs e)
    {
      InitializeNavigation();
    }

    private void AddElementsToYouTubePanel(YouTubeItem youTubeItem, bool addToNavigation)
    {
      AddElementsToYouTubePanel(youTubeItem, addToNavigation, null);
    }

    /// <summary>
    /// Rebuilds the tile panel for the children of youTubeItem, then picks the selection and
    /// optionally pushes a breadcrumb button. Each tile is a Grid whose Tag is its item, which
    /// SelectedYouTubeItem and the selection restore below depend on.
    /// </summary>
    private void AddElementsToYouTubePanel(YouTubeItem youTubeItem, bool addToNavigation, YouTubeItem lastItem)
    {
      PanelYouTubeVideos.Children.Clear();
      // Sorting on IsFile puts folders (false) before videos (true); OrderBy is stable, so each
      // group keeps the order of Children.
      IOrderedEnumerable<YouTubeItem> children = from item in youTubeItem.Children
                                                 orderby item.IsFile
                                                 select item;

      foreach (YouTubeItem child in children)
      {
        Grid panel = new Grid();

        Rectangle rectangle = new Rectangle();
        rectangle.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
        rectangle.RadiusX = 10.0;
        rectangle.RadiusY = 10.0;
        rectangle.Fill = (SolidColorBrush)FindResource("SolidBrushPopupBackground");
        panel.Children.Add(rectangle);

        StackPanel itemPanel = new StackPanel();
        itemPanel.Margin = new Thickness(5.0, 5.0, 5.0, 5.0);
        itemPanel.Orientation = Orientation.Vertical;

        Image image = new Image();
        image.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
        image.HorizontalAlignment = HorizontalAlignment.Stretch;
        image.VerticalAlignment = VerticalAlignment.Stretch;
        image.Tag = child;
        LoadImageThumbnail(child, image);
        itemPanel.Children.Add(image);

        Label label = new Label();
        label.Foreground = new SolidColorBrush(Colors.Black);
        label.Content = child.Title;
        label.FontSize = 14.0;
        label.Foreground = new SolidColorBrush(Colors.White);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        itemPanel.Children.Add(label);

        panel.Children.Add(itemPanel);
        panel.Tag = child;

        Border border = new Border();
        border.BorderBrush = new SolidColorBrush(Color.FromRgb(250, 250, 250));
        border.BorderThickness = new Thickness(2);
        border.CornerRadius = new CornerRadius(10);
        panel.Children.Add(border);

        panel.MouseLeftButtonDown += PanelYouTubeElement_MouseLeftButtonDown;

        // The caption is fitted only when a thumbnail source exists. Its font is first scaled so
        // the label width matches the thumbnail width, which defaults to 120 when ThumbnailWidth
        // does not parse: a label measured at 240 pixels against 120 takes a 14-point font to 7,
        // while a narrower label grows it. Measure and Arrange run by hand because the tile is not
        // laid out yet, so ActualWidth would otherwise be zero.
        if (image.Source != null)
        {
          Size size = new Size(double.PositiveInfinity, double.PositiveInfinity);
          label.Measure(size);
          label.Arrange(new Rect(label.DesiredSize));
          int thumbnailWidth;
          if (!int.TryParse(child.ThumbnailWidth, out thumbnailWidth))
          {
            thumbnailWidth = 120;
          }
          var widthFactor = thumbnailWidth / label.ActualWidth;
          label.FontSize = label.FontSize * widthFactor;
          label.Measure(size);
          label.Arrange(new Rect(label.DesiredSize));
          // ThumbnailHeight falls back to 90 when it does not parse, just as the width falls back
          // to 120.
          int thumbnailHeight;
          if (!int.TryParse(child.ThumbnailHeight, out thumbnailHeight))
          {
            thumbnailHeight = 90;
          }
          // For thumbnails taller than 40, the caption may use at most a fifth of the height. For
          // example, with a height of 90 and a 30-pixel label, heightRatio is 3, shrinkFactor is
          // 5/3, and the font shrinks to 60%.
          if (thumbnailHeight > 40)
          {
            var heightRatio = thumbnailHeight / label.ActualHeight;
            if (heightRatio < 5)
            {
              var shrinkFactor = 5 / heightRatio;
              label.FontSize = label.FontSize / shrinkFactor;
            }
          }
        }
        PanelYouTubeVideos.Children.Add(panel);
      }

      // Without a lastItem the first tile is selected. Otherwise the tile whose Tag is that same
      // object, compared by reference, is selected, which lets GoBack land on the folder it just
      // left; if none matches, no index is set.
      if (lastItem == null)
      {
        if (PanelYouTubeVideos.Children.Count > 0)
        {
          PanelYouTubeVideos.SelectedIndex = 0;
        }
      }
      else
      {
        int index = 0;
        foreach (UIElement element in PanelYouTubeVideos.Children)
        {
          YouTubeItem tag = (YouTubeItem)(element as Grid).Tag;
          if (tag == lastItem)
          {
            PanelYouTubeVideos.SelectedIndex = index;
            break;
          }
          else
          {
            index++;
          }
        }
      }

      // Breadcrumb buttons carry their item in Tag and are made non-focusable, so keyboard focus
      // never moves onto them.
      if (addToNavigation)
      {
        Button button = Utility.GetMMCButton(youTubeItem.Title);
        button.Tag = youTubeItem;
        button.Click += NavigationButton_Click;
        button.Focusable = false;
        StackPanelNavigation.Children.Add(button);
      }
    }

    /// <summary>
    /// Picks a thumbnail in order: a local image file that exists, then the remote ThumbnailUrl,
    /// then the ImageVideoFile style as a placeholder. Each step runs only while image.Source is
    /// still null, so a local file wins over the URL.
    /// </summary>
    private void LoadImageThumbnail(YouTubeItem item, Image image)
    {
      if (!string.IsNullOrEmpty(item.ThumbnailImageFile) && File.Exists(item.ThumbnailImageFile))
      {
        image.Source = new BitmapImage(new Uri(item.ThumbnailImageFile, UriKind.RelativeOrAbsolute));
      }
      if (image.Source == null && !string.IsNullOrEmpty(item.ThumbnailUrl))
      {
        image.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(item.ThumbnailUrl, System.UriKind.RelativeOrAbsolute));
      }
      if (image.Source == null)
      {
        image.Style = (Style)FindResource("ImageVideoFile");
      }
    }

    /// <summary>
    /// A click on an unselected tile selects it; a click on the tile already selected acts like
    /// Enter. Handled keeps the click from reaching parent elements.
    /// </summary>
    private void PanelYouTubeElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      UIElement element = sender as UIElement;
      if (element != null)
      {
        if (PanelYouTubeVideos.SelectedItem == element)
        {
          SelectedItemProcessEnter();
        }
        else
        {
          PanelYouTubeVideos.SelectedItem = element;
        }
        e.Handled = true;
      }
    }

    /// <summary>
    /// Copies readStream into writeStream in 1024-byte blocks on the worker thread and returns the
    /// byte count. After each block it reports the running total through ReportProgress, which
    /// Worker_DownloadProgressChanged shows as a size, not a percentage: a 5000-byte source reports
    /// 1024, 2048, 3072, 4096 and 5000.
    /// </summary>
    private long ReadWriteStream(Stream readStream, Stream writeStream)
    {
      long dataLen = 0;
      int len = 1024;
      Byte[] buffer = new Byte[len];

      if (readStream != null && writeStream != null)
      {
        int readLength = readStream.Read(buffer, 0, len);    // do an initial read

        // A stopped download ends the copy at the next buffer.
        while (readLength > 0 && !_worker.CancellationPending)
        {
          dataLen += readLength;
          writeStream.Write(buffer, 0, readLength);

          readLength = readStream.Read(buffer, 0, len);

          _worker.ReportProgress((int)dataLen);
        }
        dataLen += readLength;

        // Both streams are closed here, so callers must not reuse them. When either stream is
        // null, 0 is returned and the caller closes them.
        readStream.Close();
        writeStream.Close();

        readStream.Dispose();
        writeStream.Dispose();
      }
      return dataLen;
    }

    /// <summary>
    /// DoWork handler, run on a worker thread. It names the target after the item's title with
    /// illegal characters stripped, falling back to a GUID name when that file exists, so an
    /// existing download is not overwritten. FileName is set on the shared item itself, which lets
    /// StartDownloadOfNextFile skip it later and lets the completion handler find or delete the
    /// file.
    /// </summary>
    private void worker_DoDownload(object sender, DoWorkEventArgs e)
    {
      _downloadingItem.FileName = YouTubeItem.DownloadFolder + "\\" + Utility.StripIllegalCharactersFromFileName(_downloadingItem.Title) + ".mp4";

      if (File.Exists(_downloadingItem.FileName))
      {
        _downloadingItem.FileName = YouTubeItem.DownloadFolder + "\\" + Guid.NewGuid().ToString() + ".mp4";
      }

      // The streams are closed also when getting or reading the source fails.
      long bytesDownloaded;
      using (FileStream fileStream = new FileStream(_downloadingItem.FileName, FileMode.Create, FileAccess.Write))
      using (Stream stream = _downloadingItem.GetStream(true))
      {
        bytesDownloaded = ReadWriteStream(stream, fileStream);
      }
      // Fewer than 2048 bytes written means the first stream gave no usable video, so the download
      // is redone with GetStream(false) into an .flv file. The short .mp4 file stays on disk. A
      // stopped download is not tried again and is marked cancelled.
      if (bytesDownloaded < 2048 && !_worker.CancellationPending)
      {
        _downloadingItem.FileName = YouTubeItem.DownloadFolder + "\\" + Utility.StripIllegalCharactersFromFileName(_downloadingItem.Title) + ".flv";

        if (File.Exists(_downloadingItem.FileName))
        {
          _downloadingItem.FileName = YouTubeItem.DownloadFolder + "\\" + Guid.NewGuid().ToString() + ".flv";
        }
        using (FileStream fileStream = new FileStream(_downloadingItem.FileName, FileMode.Create, FileAccess.Write))
        using (Stream stream = _downloadingItem.GetStream(false))
        {
          bytesDownloaded = ReadWriteStream(stream, fileStream);
        }
      }
      // Setting e.Cancel makes RunWorkerCompleted report Cancelled, which sends
      // Worker_DownloadCompleted down its delete path.
      e.Cancel = _worker.CancellationPending;
    }

    /// <summary>
    /// Starts the download at once when the worker is idle and otherwise only announces it. A
    /// queued item is fetched later only through StartDownloadOfNextFile, which walks _playlist, so
    /// it must be a playlist entry to be picked up. The playlist is redrawn either way.
    /// </summary>
    private void DownloadYouTubeVideo(YouTubeItem item)
    {
      if (_worker == null)
      {
        StartDownload(item);
      }
      else
      {
        ShowActionInfo("Added to playlist/download queue");
      }
      RefreshPlaylist();
    }

    /// <summary>
    /// Fades the action label in to 0.7 opacity over one second; the completion handler then fades
    /// it out.
    /// </summary>
    private void ShowActionInfo(string text)
    {
      LabelActionInfo.Content = text;

      DoubleAnimation animation = new DoubleAnimation(.0, .7, TimeSpan.FromSeconds(1));
      animation.Completed += ShowActionInfo_Completed;
      StackPanelActionInfo.BeginAnimation(OpacityProperty, animation);
    }

    private void ShowActionInfo_Completed(object sender, EventArgs e)
    {
      // With only a To value, the fade starts from the current opacity of 0.7 and ends at 0 after
      // one second.
      DoubleAnimation animation = new DoubleAnimation(.0, TimeSpan.FromSeconds(1));
      StackPanelActionInfo.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>
    /// Shows the progress panel and runs the download on a new BackgroundWorker. _downloadingItem
    /// must be set before RunWorkerAsync, because worker_DoDownload reads the field and ignores the
    /// argument. Progress and completion events come back on the UI thread, so their handlers can
    /// touch controls.
    /// </summary>
    private void StartDownload(YouTubeItem item)
    {
      DoubleAnimation animation = new DoubleAnimation(.0, .7, TimeSpan.FromSeconds(1));
      StackPanelDownloadProgress.BeginAnimation(OpacityProperty, animation);
      LabelDownloadProgress.Content = "Starting download of " + item.ShortTitle;

      _downloadingItem = item;
      
      _worker = new BackgroundWorker();
      _worker.DoWork += worker_DoDownload;
      _worker.WorkerReportsProgress = true;
      _worker.WorkerSupportsCancellation = true;
      _worker.RunWorkerCompleted += Worker_DownloadCompleted;
      _worker.ProgressChanged += Worker_DownloadProgressChanged;
      _worker.RunWorkerAsync(item);
    }

    /// <summary>
    /// e.ProgressPercentage carries the byte total from ReadWriteStream, so it is formatted as a
    /// file size.
    /// </summary>
    private void Worker_DownloadProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      LabelDownloadProgress.Content = "Downloading " + _downloadingItem.ShortTitle + " - " + Utility.FormatBytesToDisplayFileSize(e.ProgressPercentage);
    }

    /// <summary>
    /// Runs on the UI thread when a download ends. The completed text is set first and then
    /// replaced on both failure paths.
    /// </summary>
    private void Worker_DownloadCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      LabelDownloadProgress.Content = "Download of " + _downloadingItem.ShortTitle + " completed";

      if (e.Cancelled || e.Error != null)
      {
        // A stopped or failed download is recorded nowhere: its part file goes, and the queue
        // stops.
        LabelDownloadProgress.Content = e.Cancelled ? "Download stopped" : "Download failed";
        try
        {
          File.Delete(_downloadingItem.FileName);
        }
        catch (Exception)
        { }
        _worker = null;
        _downloadingItem = null;
        StackPanelDownloadProgress.BeginAnimation(OpacityProperty, new DoubleAnimation(.0, TimeSpan.FromSeconds(1)));
      }
      else if (File.Exists(_downloadingItem.FileName))
      {
        // The thumbnail is stored next to the video under the same base name, so folder\clip.mp4
        // gets folder\clip.jpg. SaveJpeg swallows failures, so a missing thumbnail only keeps the
        // item out of the screensaver.
        _downloadingItem.ThumbnailImageFile = System.IO.Path.GetDirectoryName(_downloadingItem.FileName) + @"\" + System.IO.Path.GetFileNameWithoutExtension(_downloadingItem.FileName) + ".jpg";
        SaveJpeg(_downloadingItem.ThumbnailImageFile, _downloadingItem.ThumbnailImage);

        // _worker is cleared before StartDownloadOfNextFile because that call may start the next
        // download and assign a new worker.
        _downloadedVideos.Children.Add(_downloadingItem);
        SaveDownloadedFileList();
        _worker = null;
        _downloadingItem = null;
        StartDownloadOfNextFile();
      }
      else
      {
        LabelDownloadProgress.Content = "Download failed";
        _worker = null;
        _downloadingItem = null;
        // The queue stops here, since the next download would be this entry again: it still has
        // no file.
        StackPanelDownloadProgress.BeginAnimation(OpacityProperty, new DoubleAnimation(.0, TimeSpan.FromSeconds(1)));
      }
      // Redrawn last, so the finished or stopped entry loses its Downloading tag.
      RefreshPlaylist();
    }

    /// <summary>
    /// Starts the first playlist entry whose file is not on disk, scanning from the top; an entry
    /// with no FileName yet counts as missing. Because an item added with Enter goes to the end, an
    /// earlier missing entry is fetched before it. When every entry has a file, the progress panel
    /// fades out and the queue ends.
    /// </summary>
    private void StartDownloadOfNextFile()
    {
      foreach (var itemToDownload in _playlist.Children)
      {
        if (!File.Exists(itemToDownload.FileName))
        {
          StartDownload(itemToDownload);
          return;
        }
      }
      DoubleAnimation animation = new DoubleAnimation(.0, TimeSpan.FromSeconds(1));
      StackPanelDownloadProgress.BeginAnimation(OpacityProperty, animation);
      RefreshPlaylist();
    }

    /// <summary>
    /// Plays one video, or a list passed as item, either from the playlist or as a single choice.
    /// When UseMp4StreamIfAvailable is set, a video on disk opens in the file player, and with
    /// isFromPlaylist the VideoEnded callback is passed so the list can continue. A video not on
    /// disk streams from GetStreamLink in Play mode; in Download mode it plays a matching download
    /// or is queued. Without that setting every video goes to the browser.
    /// </summary>
    private void PlayYouTubeVideo(YouTubeItem item, bool isFromPlaylist)
    {
      if (item != null)
      {
        // The screensaver stays off while something plays; this method never restarts it, and the
        // next key press or Start does.
        _screensaverTimer.Stop();
        // A folder steps into its first child before the player is chosen.
        if (item.IsFolder || StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable)
        {
          if (item.IsFolder)
          {
            if (item.Children.Count > 0)
            {
              // Playing a folder starts at its first child and resets _playlistIndex to 0, so Play
              // and Download run the playlist from the top.
              _playlistIndex = 0;
              PlayYouTubeVideo(item.Children[0], isFromPlaylist);
            }
          }
          else
          {
            if (File.Exists(item.FileName))
            {
              // In Download mode, entries already on disk are passed over: PlaylistTimer_Tick
              // advances the index and calls back into this method for the next entry, so a run of
              // downloaded files is skipped in one call chain.
              if (isFromPlaylist && _playlistMode == PlaylistMode.Download)
              {
                // do nothing - just move to the next item
                PlaylistTimer_Tick(null, null);
              }
              else
              {
                if (isFromPlaylist)
                {
                  StateNavigator.NavigateToVideoPlayer(item.FileName, item.Title, new DelegateVideoEndedCallback(VideoEnded), null);
                }
                else
                {
                  StateNavigator.NavigateToVideoPlayer(item.FileName, item.Title, null, null);
                }
              }
            }
            else
            {
              if (_playlistMode == PlaylistMode.Download)
              {
                // Matches on LinkUrl, so a download saved under a different item object is still
                // found; playing it returns without touching the queue.
                var foundItem = _downloadedVideos.Children.Where(i => i.LinkUrl == item.LinkUrl).FirstOrDefault();
                if (foundItem != null && File.Exists(foundItem.FileName))
                {
                  StateNavigator.NavigateToVideoPlayer(foundItem.FileName, foundItem.Title, null, null);
                  return;
                }
                // The playlist index is not advanced after queueing; the download chain in
                // Worker_DownloadCompleted works through the remaining missing entries instead.
                DownloadYouTubeVideo(item);
              }
              else
              {
                StateNavigator.NavigateToVideoPlayer(item.GetStreamLink(), item.Title, null, null);
              }
            }
          }
        }
        else
        {
          PlayYouTubeVideoInBrowser(item, isFromPlaylist);
        }
      }
    }

    /// <summary>
    /// Pauses other audio and shows the embed page in the browser panel. In playlist play, a
    /// one-shot timer moves on after the video length plus two seconds: a Duration of 213 gives
    /// 215000 ms. Duration must parse as whole seconds, since int.Parse throws otherwise.
    /// </summary>
    private void PlayYouTubeVideoInBrowser(YouTubeItem item, bool isFromPlaylist)
    {
      StateNavigator.PauseAudio();
      WebBrowserYouTube.Navigate(new Uri(item.EmbedUrl));
      LabelFlvPlayerTitle.Content = item.Title;
      GridFlvPlayer.Visibility = Visibility.Visible;
      if (isFromPlaylist)
      {
        _playlistTimer = new System.Windows.Forms.Timer();
        _playlistTimer.Tick += PlaylistTimer_Tick;
        _playlistTimer.Interval = (1000 * int.Parse(item.Duration)) + 2000;
        _playlistTimer.Start();
      }
    }

    /// <summary>
    /// Moves to the next playlist entry; it is reached from the browser timer, from the one-second
    /// timer set by VideoEnded, and from the Download-mode skip. Stopping the timer first makes
    /// each timer fire only once. Past the last entry the finish action runs only while the browser
    /// panel is showing, because runs in the file player handle it in VideoEnded.
    /// </summary>
    private void PlaylistTimer_Tick(object sender, EventArgs e)
    {
      if (_playlistTimer != null)
      {
        _playlistTimer.Stop();
      }
      _playlistIndex++;
      if (_playlistIndex < _playlist.Children.Count)
      {
        PlayYouTubeVideo(_playlist.Children[_playlistIndex], true);
      }
      else
      {
        if (GridFlvPlayer.Visibility == Visibility.Visible)
        {
          // The page is replaced before the panel is hidden, so the last video does not keep
          // running behind it.
          WebBrowserYouTube.NavigateToString("about:blank");
          GridFlvPlayer.Visibility = Visibility.Collapsed;
          if (_shutdownWhenDone)
          {
            ShutdownInTwentyfiveSeconds();
          }
          else if (_repeatWhenDone && _playlistMode == PlaylistMode.Play)
          {
            _playlistIndex = 0;
            PlayYouTubeVideo(_playlist.Children[_playlistIndex], true);
          }
          else
          {
            StateNavigator.ResumeAudio();
          }
        }
      }
    }

    /// <summary>
    /// Callback from the file player; comparing position with total tells a video that ran to its
    /// end from one stopped early. With 3 entries, the end of index 1 gives 3 &gt; 2 and schedules
    /// entry 2, while the end of index 2 reaches the finish actions. It returns false on every
    /// path.
    /// </summary>
    public bool VideoEnded(double position, double total, int trackNumber)
    {
      if (position >= total)
      {
        // The index is not advanced here. While a next entry exists, the one-second timer calls
        // PlaylistTimer_Tick, which advances it, so the player is not reentered from its own
        // callback.
        if (_playlist.Children.Count > _playlistIndex + 1)
        {
          _playlistTimer = new System.Windows.Forms.Timer();
          _playlistTimer.Tick += PlaylistTimer_Tick;
          _playlistTimer.Interval = 1000;
          _playlistTimer.Start();
          return false;
        }
        if (_shutdownWhenDone)
        {
          ShutdownInTwentyfiveSeconds();
        }
        else if (_repeatWhenDone && _playlistMode == PlaylistMode.Play)
        {
          // The list starts again: the index goes before the first entry and the one-second timer
          // advances it, as for the next entry. Every other path clears both finish flags.
          _playlistIndex = -1;
          _playlistTimer = new System.Windows.Forms.Timer();
          _playlistTimer.Tick += PlaylistTimer_Tick;
          _playlistTimer.Interval = 1000;
          _playlistTimer.Start();
          return false;
        }
      }
      _shutdownWhenDone = false;
      _repeatWhenDone = false;
      return false;
    }

    /// <summary>
    /// Reads the item from the Tag of the selected Grid; every child of PanelYouTubeVideos is such
    /// a Grid built by AddElementsToYouTubePanel. Returns null when nothing is selected.
    /// </summary>
    private YouTubeItem SelectedYouTubeItem
    {
      get
      {
        if (PanelYouTubeVideos.SelectedIndex >= 0)
        {
          return (YouTubeItem)(PanelYouTubeVideos.Children[PanelYouTubeVideos.SelectedIndex] as Grid).Tag;
        }
        return null;
      }
    }

    /// <summary>
    /// Encodes bmpSource as a single-frame JPEG, deleting any old file first. Every exception,
    /// including one from a null source, is swallowed, so callers check File.Exists instead of
    /// relying on this call.
    /// </summary>
    private void SaveJpeg(string screenshotFileName, BitmapSource bmpSource)
    {
      JpegBitmapEncoder encoder = new JpegBitmapEncoder();
      try
      {
        if (System.IO.File.Exists(screenshotFileName))
        {
          System.IO.File.Delete(screenshotFileName);
        }
        encoder.Frames.Add(BitmapFrame.Create(bmpSource));
        using (Stream stream = File.Create(screenshotFileName))
        {
          encoder.Save(stream);
          stream.Close();
          stream.Dispose();
        }
      }
      catch (Exception)
      {}
    }

    /// <summary>
    /// The first breadcrumb button leaves the page. Any other button removes every button after
    /// itself and shows its item's children without pushing a new button, selecting the first tile.
    /// With Menu, root, A and B, clicking root leaves Menu and root.
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
      if (StackPanelNavigation.Children[0] == sender)
      {
        _screensaverTimer.Stop();
        StateNavigator.Navigate(MmcPage.MainMenu);
        return;
      }
      while (StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] != sender)
      {
        StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
      }
      YouTubeItem item = (YouTubeItem)(sender as Button).Tag;
      AddElementsToYouTubePanel(item, false);
    }

    /// <summary>
    /// Fades the dim layer to 0.5 in 0.3 s; HidePopupBackground reverses it in 0.4 s, matching the
    /// popup's own fade-out.
    /// </summary>
    private void ShowPopupBackground()
    {
      DoubleAnimation animation = new DoubleAnimation(.0, .5, TimeSpan.FromSeconds(.3));
      RectangleGridPopupBackground.BeginAnimation(OpacityProperty, animation);
    }

    private void HidePopupBackground()
    {
      DoubleAnimation animation = new DoubleAnimation(.5, .0, TimeSpan.FromSeconds(.4));
      RectangleGridPopupBackground.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>
    /// Runs after the popup fade-out: hides both layers, restores the dim layer's opacity for the
    /// next show and drops the popup content.
    /// </summary>
    private void HidePopupCompleted(object sender, EventArgs e)
    {
      GridPopup.Visibility = Visibility.Hidden;
      GridPopupBackground.Visibility = Visibility.Hidden;
      RectangleGridPopupBackground.Opacity = .5;
      GridPopupContent.Children.Clear();
      _labelScanning = null;
    }

    /// <summary>
    /// Makes the popup visible at zero opacity so the caller's fade-in starts from transparent.
    /// </summary>
    private void MakePopupVisibleButLowOpacity()
    {
      GridPopup.Opacity = .0;
      GridPopup.Visibility = Visibility.Visible;
      GridPopupBackground.Visibility = Visibility.Visible;
      RectangleGridPopupBackground.Opacity = .5;
    }

    /// <summary>
    /// Builds the right-click menu: open the selected item's folder and start the screensaver,
    /// then, after a spacer, main menu, minimize and exit. Leaving for the main menu stops the
    /// screensaver timer first, as GoBack and the Menu button do.
    /// </summary>
    private ContextMenu MakeContextMenu()
    {
      ContextMenu menu = Utility.GetContextMenu();
      MenuItem item = Utility.MakeMenuItem("Open folder");
      item.Click += delegate
      {
        OpenFolder();
      };
      menu.Items.Add(item);
      item = Utility.MakeMenuItem("Start screensaver");
      item.Click += delegate
      {
        StartScreenSaver();
      };
      menu.Items.Add(item);
      Utility.ContextMenuAddSpacer(menu);
      item = Utility.MakeMenuItem("Main menu");
      item.Click += delegate
      {
        _screensaverTimer.Stop();
        StateNavigator.Navigate(MmcPage.MainMenu);
      };
      menu.Items.Add(item);
      item = Utility.MakeMenuItem("Minimize");
      item.Click += delegate
      {
        StateNavigator.Minimize();
      };
      menu.Items.Add(item);
      item = Utility.MakeMenuItem("Exit");
      item.Click += delegate
      {
        StateNavigator.Exit();
      };
      menu.Items.Add(item);
      return menu;
    }

    /// <summary>
    /// Collects the thumbnails of every video under _root that has a JPEG on disk and hands the
    /// list to the screensaver; the timer is stopped so it does not fire again meanwhile.
    /// </summary>
    private void StartScreenSaver()
    {
      _screensaverTimer.Stop();
      // Only thumbnails that were written take part in the screensaver.
      var itemsToScreensaver = _root.AsFileList().Where(i => i.IsFile && File.Exists(i.ThumbnailImageFile)).Select(i => i.ThumbnailImageFile).ToList();
      StateNavigator.NavigateToScreensaver(itemsToScreensaver);
    }

    private void OpenFolder()
    {
      YouTubeItem item = SelectedYouTubeItem;
      if (item != null)
      {
        Utility.OpenFolder(item.FolderName);
      }
    }

    /// <summary>
    /// Prepares the page for use: the labels depend on UseMp4StreamIfAvailable, the playlist is
    /// loaded only when none is held yet, and the idle interval is converted from minutes to
    /// milliseconds, so 5 minutes gives 300000 ms.
    /// </summary>
    public void Start()
    {
      if (StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable)
      {
        LabelPlaylistTitle.Content = "Play/download list";
        ButtonYouTubePopupCommandsAddToPlaylist.Content = "Add to play/download list";
      }
      else
      {
        LabelPlaylistTitle.Content = "Playlist";
        ButtonYouTubePopupCommandsAddToPlaylist.Content = "Add to playlist";
      }

      if (_playlist == null)
      {
        LoadPlayList();
      }

      _screensaverTimer.Interval = StateNavigator.Configuration.ScreensaverWaitMinutes * 1000 * 60;
      StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
      LabelXOfY.Content = "";
      _screensaverTimer.Start();
    }

    /// <summary>
    /// Only the idle timer is stopped; downloads and playlist timers keep running.
    /// </summary>
    public void Stop()
    {
      _screensaverTimer.Stop();
    }

    /// <summary>
    /// Returns true while an animation runs and keeps only the latest key, so of two presses during
    /// one slide only the second is replayed. Outside animations it clears any leftover key so an
    /// old press is not replayed later.
    /// </summary>
    private bool IsAnimating(MediaCenterButton key)
    {
      if (_animating)
      {
        _lastKeyPressedWhileAnimating = key;
        return true;
      }
      else if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
      {
        _lastKeyPressedWhileAnimating = MediaCenterButton.None;
      }
      return false;
    }

    /// <summary>
    /// Each press restarts the idle countdown. Overlays are checked in order (popup, browser
    /// player, playlist, command panel), and only the first one showing handles the key, with Clear
    /// or Back closing it. With none open, Left and Right move the selection, Enter, Space and Play
    /// open the tile, Up shows the playlist, Down shows the command panel, and Clear or Back climbs
    /// the breadcrumb.
    /// </summary>
    private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
    {
      _screensaverTimer.Stop();
      _screensaverTimer.Start();

      if (IsAnimating(e.Button))
      {
        return;
      }

      if (GridPopup.Visibility == Visibility.Visible)
      {
        // Closing the popup with Clear or Back also asks a running download to stop before going
        // back.
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
        {
          if (_worker != null && _worker.IsBusy)
          {
            _worker.CancelAsync();
          }
          GoBack();
        }
      }
      else if (GridFlvPlayer.Visibility == Visibility.Visible)
      {
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
        {
          ButtonFlvPlayerClose_Click(null, null);
        }
      }
      else if (GridPlaylist.Visibility == Visibility.Visible)
      {
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
        {
          HidePlayList();
        }
      }
      else if (GridYouTubePopupCommands.Visibility == Visibility.Visible)
      {
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back || e.Button == MediaCenterButton.Up)
        {
          HideYouTubePopupCommands();
        }
      }
      else
      {
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
        {
          GoBack();
        }
        else if (e.Button == MediaCenterButton.Left)
        {
          PanelYouTubeVideos.MoveLeft(false);
        }
        else if (e.Button == MediaCenterButton.Right)
        {
          PanelYouTubeVideos.MoveRight(false);
        }
        else if (e.Button == MediaCenterButton.Enter || e.Button == MediaCenterButton.Space || e.Button == MediaCenterButton.Play)
        {
          SelectedItemProcessEnter();
        }
        else if (e.Button == MediaCenterButton.Up)
        {
          if (GridYouTubePopupCommands.Visibility == Visibility.Visible)
          {
            HideYouTubePopupCommands();
          }
          else if (GridPlaylist.Visibility != Visibility.Visible)
          {
            ShowPlayList();
          }
        }
        else if (e.Button == MediaCenterButton.Down)
        {
          if (GridPlaylist.Visibility == Visibility.Visible)
          {
            HidePlayList();
          }
          else if (GridYouTubePopupCommands.Visibility != Visibility.Visible)
          {
            ShowYouTubePopupCommands();
          }
        }
      }
    }

    /// <summary>
    /// Fills the command panel from the selected tile and slides it down from above the page into a
    /// 50-pixel margin; on a page 720 high it starts at top -770 and bottom 720. Delete is offered
    /// only when the item's file exists on disk, and for a folder the text is copied from the info
    /// line the selection handler already built.
    /// </summary>
    private void ShowYouTubePopupCommands()
    {
      _screensaverTimer.Stop();
      _animating = true;

      YouTubeItem selectedItem = SelectedYouTubeItem;
      if (selectedItem != null)
      {
        LabelPopupCommandsTitle.Content = selectedItem.Title;
        if (selectedItem.IsFile)
        {
          TextBlockYouTubeVideoPopupInfo.Text = (string.Format("Duration: {1}{0}" +
                                                               "Author: {2}{0}" +
                                                               "Published: {3}{0}" +
                                                               "{4}" +
                                                               "Link: {5}{0}" +
                                                               "View count: {6:#,###,###.##}{0}" +
                                                               "Rating: {7} ({8:#,###,###.##} votes){0}" +
                                                               "{0}" +
                                                               "Description:", Environment.NewLine,
                                                           selectedItem.DurationForDisplay,
                                                           selectedItem.Author,
                                                           selectedItem.PublishedDate,
                                                           selectedItem.FileSize > 0 ? "File size: " + selectedItem.FileSizeForDisplay + Environment.NewLine : "",
                                                           selectedItem.LinkUrl,
                                                           selectedItem.ViewCount,
                                                           selectedItem.Rating,
                                                           selectedItem.RatingCount));
          TextBoxYouTubeVideoPopupInfo.Text = selectedItem.Description;
        }
        else
        {
          TextBlockYouTubeVideoPopupInfo.Text = TextBlockYouTubeVideoInfo.Text;
        }
        if (!string.IsNullOrEmpty(selectedItem.FileName) && File.Exists(selectedItem.FileName))
        {
          ButtonYouTubePopupCommandsDelete.Visibility = Visibility.Visible;
        }
        else
        {
          ButtonYouTubePopupCommandsDelete.Visibility = Visibility.Collapsed;
        }
      }
      else
      {
        LabelPopupCommandsTitle.Content = string.Empty;
        TextBlockYouTubeVideoPopupInfo.Text = string.Empty;
        TextBoxYouTubeVideoPopupInfo.Text = string.Empty;
        ButtonYouTubePopupCommandsDelete.Visibility = Visibility.Collapsed;
      }

      Thickness startMargin = new Thickness(50, -(ActualHeight + 50), 50, ActualHeight);
      Thickness endMargin = new Thickness(50);

      GridYouTubePopupCommands.Visibility = Visibility.Visible;

      AnimationHelper helper = new AnimationHelper();
      // _animating stays true until the bounce ends; the callback then clears it and replays any
      // key held back.
      helper.AnimateThicknessBounce(GridYouTubePopupCommands, startMargin, endMargin, false, delegate
      {
        _animating = false;
        FireLastKeyPressedWhileAnimating();
      });

      ButtonYouTubePopupCommandsClose.FocusWhenReady();
    }

    /// <summary>
    /// Replays the key held back during an animation. Up while the commands show and Down while the
    /// playlist shows close those panels directly; any other key goes through
    /// RemoteOrKeyboard_ButtonPressed as a keyboard press.
    /// </summary>
    private void FireLastKeyPressedWhileAnimating()
    {
      if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
      {
        if (GridYouTubePopupCommands.Visibility == Visibility.Visible && _lastKeyPressedWhileAnimating == MediaCenterButton.Up)
        {
          HideYouTubePopupCommands();
        }
        else if (GridPlaylist.Visibility == Visibility.Visible && _lastKeyPressedWhileAnimating == MediaCenterButton.Down)
        {
          HidePlayList();
        }
        else
        {
          RemoteControlEventArgs args = new RemoteControlEventArgs(_lastKeyPressedWhileAnimating, RemoteControl.InputDevice.Key);
          RemoteOrKeyboard_ButtonPressed(null, args);
        }
      }
    }

    /// <summary>
    /// Slides the panel back above the page in 0.3 s, collapses it when done, and then runs
    /// postEvent if one is given.
    /// </summary>
    private void HideYouTubePopupCommands(EventHandler postEvent)
    {
      Thickness endMargin = new Thickness(50, -(ActualHeight + 50), 50, ActualHeight);

      ThicknessAnimation animation = new ThicknessAnimation(endMargin, TimeSpan.FromSeconds(.3));
      animation.Completed += HideYouTubePopupCommandsCompleted;
      if (postEvent != null)
      {
        animation.Completed += postEvent;
      }
      GridYouTubePopupCommands.BeginAnimation(MarginProperty, animation);
    }

    private void HideYouTubePopupCommandsCompleted(object sender, EventArgs e)
    {
      GridYouTubePopupCommands.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Ignored while a slide-in runs, so a close cannot cut the bounce short; key presses are saved
    /// for replay instead.
    /// </summary>
    private void HideYouTubePopupCommands()
    {
      if (!_animating)
      {
        HideYouTubePopupCommands(null);
      }
    }

    /// <summary>
    /// Enter on a tile. A folder is opened and pushed onto the breadcrumb. A video plays at once
    /// unless UseMp4StreamIfAvailable is set and it is not on disk; then the add handler, which
    /// reads the same selected tile, appends it to the playlist, and the queue starts if no
    /// download is running. The queue takes the first missing entry, which is not always this one.
    /// </summary>
    private void SelectedItemProcessEnter()
    {
      YouTubeItem selectedItem = SelectedYouTubeItem;
      if (selectedItem != null)
      {
        if (selectedItem.IsFile)
        {
          if (StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable)
          {
            if (File.Exists(selectedItem.FileName))
            {
              PlayYouTubeVideo(selectedItem, false);
              return;
            }
            ButtonYouTubePopupCommandsAddToPlaylist_Click(null, null);
            if (_downloadingItem == null)
            {
              StartDownloadOfNextFile();
            }
          }
          else
          {
            PlayYouTubeVideo(selectedItem, false);
          }
        }
        else
        {
          AddElementsToYouTubePanel(selectedItem, true);
        }
      }
    }

    /// <summary>
    /// Climbs one breadcrumb level. With only Menu and root left it leaves the page. Otherwise the
    /// top button is popped, and the new top's children are shown with the folder just left
    /// selected: from Menu, root, A, B it shows A with B selected.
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
        YouTubeItem lastItem = (YouTubeItem)(StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] as Button).Tag;
        StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
        if (StackPanelNavigation.Children.Count >= 1)
        {
          if (StackPanelNavigation.Children.Count == 1)
          {
            AddElementsToYouTubePanel(_root, false, lastItem);
          }
          else
          {
            UIElement element = StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1];
            Button button = element as Button;
            if (button != null)
            {
              AddElementsToYouTubePanel((YouTubeItem)button.Tag, false, lastItem);
            }
          }
        }
      }
    }
    public int TotalCount
    {
      get
      {
        if (_totalCount < 1)
        {
          _totalCount = _root.AsFileList().Count;
        }
        return _totalCount;
      }
    }
    private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      int count = e.ProgressPercentage;
      _labelScanning.Content = string.Format("Creating thumbnails {0} of {1}  - please wait...", count, TotalCount);
    }

    private void worker_DoWork(object sender, DoWorkEventArgs e)
    {
      int count = 0;
      CacheAllImages(_root, ref count);
    }

    private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      _oldItems = new List<YouTubeItem>();
      if (GridPopup.Visibility == Visibility.Visible)
      {
        DoubleAnimation animation = new DoubleAnimation(1, .0, TimeSpan.FromSeconds(.4));
        animation.Completed += HidePopupCompleted;
        animation.Completed += InitializeNavigation;
        GridPopup.BeginAnimation(OpacityProperty, animation);
        HidePopupBackground();
      }
      _screensaverTimer.Start();
    }

    private void CacheAllImages(YouTubeItem item, ref int count)
    {
      foreach (YouTubeItem subItem in item.Children)
      {
        if (_worker.CancellationPending)
        {
          return;
        }
        if (subItem.IsFile)
        {
          var oldItem = _oldItems.Where(oi => oi.FileName == subItem.FileName).FirstOrDefault();
          if (oldItem != null)
          {
            subItem.FileSize = oldItem.FileSize;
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

    private void MakeImageCache(YouTubeItem item, ref int count)
    {
      try
      {
        count++;
        _worker.ReportProgress(count);
      }
      catch (Exception)
      { }
    }

    private void ButtonYouTubePopupCommandsClose_Click(object sender, RoutedEventArgs e)
    {
      HideYouTubePopupCommands();
    }

    /// <summary>
    /// Up on the top row of the command panel closes it; during an animation the key is only
    /// recorded for replay.
    /// </summary>
    private void ButtonYouTubePopupCommandsTopRow_KeyDown(object sender, KeyEventArgs e)
    {
      if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)))
      {
        // do nothing
      }
      else if (e.Key == Key.Up)
      {
        HideYouTubePopupCommands();
      }
    }

    /// <summary>
    /// Only records the key while animating and does nothing else.
    /// </summary>
    private void ButtonYouTubePopupCommandsClose_KeyDown(object sender, KeyEventArgs e)
    {
      IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key));
    }

    private void AddToOrMakeElement(YouTubeItem root, YouTubeItem item, string genre)
    {
      var element = root.Children.Find(p => p.Title == genre);
      if (element == null)
      {
        element = new YouTubeItem(genre);
        root.Children.Add(element);
      }
      if (!element.Children.Contains(item))
      {
        element.Children.Add(item);
      }
    }

    /// <summary>
    /// Reloads the downloads list from disk, which drops entries whose files have gone, and shows
    /// it from the top.
    /// </summary>
    private void ButtonShowDownloadedVideos_Click(object sender, RoutedEventArgs e)
    {
      _downloadedVideos = LoadDownloadedFileList();
      _root = _downloadedVideos;
      InitializeNavigation();
      HideYouTubePopupCommands();
    }

    /// <summary>
    /// Swaps the selected entry with the one above it in _playlist.Children, rebuilds the list and
    /// reselects it one row higher: selecting row 3 swaps rows 2 and 3 and selects row 2. The first
    /// row cannot move up. The new order is saved at once.
    /// </summary>
    private void ButtonPlaylistMoveUp_Click(object sender, RoutedEventArgs e)
    {
      if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 1)
      {
        var selectedIndex = ListBoxPlaylist.SelectedIndex;
        var item = _playlist.Children[selectedIndex];
        _playlist.Children[selectedIndex] = _playlist.Children[selectedIndex - 1];
        _playlist.Children[selectedIndex - 1] = item;
        selectedIndex--;
        RefreshPlaylist();
        ListBoxPlaylist.SelectedIndex = selectedIndex;
        ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
        SavePlayList();
      }
    }

    /// <summary>
    /// Mirror of move up; the last row cannot move down.
    /// </summary>
    private void ButtonPlaylistMoveDown_Click(object sender, RoutedEventArgs e)
    {
      if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 0 && ListBoxPlaylist.SelectedIndex < (ListBoxPlaylist.Items.Count - 1))
      {
        var selectedIndex = ListBoxPlaylist.SelectedIndex;
        var item = _playlist.Children[selectedIndex];
        _playlist.Children[selectedIndex] = _playlist.Children[selectedIndex + 1];
        _playlist.Children[selectedIndex + 1] = item;
        selectedIndex++;
        RefreshPlaylist();
        ListBoxPlaylist.SelectedIndex = selectedIndex;
        ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
        SavePlayList();
      }
    }

    /// <summary>
    /// Moves the selection up one row and stops at the first row; with no selection it selects the
    /// first row.
    /// </summary>
    private void ButtonPlaylistUp_Click(object sender, RoutedEventArgs e)
    {
      if (ListBoxPlaylist.Items.Count > 0)
      {
        if (ListBoxPlaylist.SelectedIndex >= 1)
        {
          ListBoxPlaylist.SelectedIndex -= 1;
        }
        else
        {
          ListBoxPlaylist.SelectedIndex = 0;
        }
        ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
      }
    }

    /// <summary>
    /// Moves the selection down one row and stops at the last row; with no selection (index -1) it
    /// selects the first row.
    /// </summary>
    private void ButtonPlaylistDown_Click(object sender, RoutedEventArgs e)
    {
      if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex < ListBoxPlaylist.Items.Count - 1)
      {
        ListBoxPlaylist.SelectedIndex += 1;
        ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
      }
    }

    /// <summary>
    /// Removes the selected entry and keeps the selection on the same row, or on the new last row
    /// when the last one was removed: with 3 rows, removing zero-based row 2 selects row 1.
    /// Removing the only row leaves no selection.
    /// </summary>
    private void ButtonPlaylistRemove_Click(object sender, RoutedEventArgs e)
    {
      if (ListBoxPlaylist.SelectedIndex >= 0)
      {
        var selectedIndex = ListBoxPlaylist.SelectedIndex;
        _playlist.Children.RemoveAt(selectedIndex);
        RefreshPlaylist();
        if (selectedIndex == ListBoxPlaylist.Items.Count)
        {
          selectedIndex--;
        }
        if (selectedIndex >= 0)
        {
          ListBoxPlaylist.SelectedIndex = selectedIndex;
        }
        ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
        SavePlayList();
      }
    }

    /// <summary>
    /// Rebuilds the rows from _playlist.Children, which drops the selection; callers that need it
    /// set SelectedIndex again afterwards.
    /// </summary>
    private void RefreshPlaylist()
    {
      ListBoxPlaylist.Items.Clear();
      foreach (var item in _playlist.Children)
      {
        AddPlaylistItem(item);
      }
    }

    /// <summary>
    /// The path joins BaseDirectory and the file name directly, so BaseDirectory needs a trailing
    /// separator. Unreadable XML is ignored, and _playlist stays null until an item is added.
    /// </summary>
    private void LoadPlayList()
    {
      string fileName = StateNavigator.BaseDirectory + "YouTubePlaylist.xml";
      if (File.Exists(fileName))
      {
        try
        {
          _playlist = DeserializeYouTubeItems(fileName);
          RefreshPlaylist();
        }
        catch
        {}
      }
    }

    /// <summary>
    /// Replaces the saved playlist file with the current list, and every exception is swallowed;
    /// with no playlist nothing is written.
    /// </summary>
    private void SavePlayList()
    {
      string fileName = StateNavigator.BaseDirectory + "YouTubePlaylist.xml";
      if (_playlist != null)
      {
        try
        {
          if (File.Exists(fileName))
          {
            File.Delete(fileName);
          }
          XmlSerializer serializer = new XmlSerializer(typeof(YouTubeItem));
          TextWriter textWriter = new StreamWriter(fileName);
          serializer.Serialize(textWriter, _playlist);
          textWriter.Close();
        }
        catch
        {}
      }
    }

    /// <summary>
    /// Builds one list row with a 75-pixel thumbnail and the short title. Entries not on disk are
    /// italic orange-red; so is the entry being downloaded, whose partly written file already
    /// exists, and it also gets a Downloading tag. Rows are added in call order, which
    /// RefreshPlaylist keeps equal to the order of Children.
    /// </summary>
    private void AddPlaylistItem(YouTubeItem item)
    {
      var listBoxItem = new ListBoxItem() { Focusable = false };
      var stackPanel = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal };
      var image = new Image { Width = 75 };
      var label = new Label { FontSize = 25, Foreground = new SolidColorBrush(System.Windows.Media.Colors.White) };
      label.Content = item.ShortTitle;
      if (!File.Exists(item.FileName))
      {
        label.FontStyle = FontStyles.Italic;
        label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
      }
      else
      {
        if (_downloadingItem != null && (item.FileName == _downloadingItem.FileName))
        {
          label.FontStyle = FontStyles.Italic;
          label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
          label.Content += " [Downloading]";
        }
      }
      LoadImageThumbnail(item, image);
      listBoxItem.Tag = item;
      stackPanel.Children.Add(image);
      stackPanel.Children.Add(label);
      listBoxItem.Content = stackPanel;
      ListBoxPlaylist.Items.Add(listBoxItem);
      label.MouseLeftButtonDown += label_MouseLeftButtonDown;
      image.MouseLeftButtonDown += image_MouseLeftButtonDown;
    }

    /// <summary>
    /// The image sits in a StackPanel inside the ListBoxItem, so two Parent steps reach the row to
    /// select; the rows themselves are not focusable.
    /// </summary>
    private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
    }

    private void label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
    }

    /// <summary>
    /// With a selection, _playlistIndex is set before playing, so the list continues from that row;
    /// with no selection the whole list plays from the top. The mode and finish flags stay as the
    /// last Play or Download left them.
    /// </summary>
    private void ListBoxPlaylist_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (_playlist != null && _playlist.Children.Count > 0)
      {
        if (ListBoxPlaylist.SelectedItem != null)
        {
          // A double click plays the list on from the selected entry.
          _playlistIndex = ListBoxPlaylist.SelectedIndex;
          PlayYouTubeVideo(_playlist.Children[_playlistIndex], true);
        }
        else
        {
          PlayYouTubeVideo(_playlist, true);
        }
      }
    }

    /// <summary>
    /// Down on a playlist button closes the playlist, unless an animation is running; then the key
    /// waits for replay.
    /// </summary>
    private void ButtonPlaylist_KeyDown(object sender, KeyEventArgs e)
    {
      if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)))
      {
        // do nothing
      }
      else if (e.Key == Key.Down)
      {
        HidePlayList();
      }
    }

    /// <summary>
    /// Takes the finish action from the button text, switches to Play mode and plays the list from
    /// its first entry.
    /// </summary>
    private void ButtonPlaylistPlay_Click(object sender, RoutedEventArgs e)
    {
      if (_playlist != null && _playlist.Children.Count > 0)
      {
        HidePlayList();
        _shutdownWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionShutdown;
        _repeatWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionRepeat;
        _playlistMode = PlaylistMode.Play;
        PlayYouTubeVideo(_playlist, true);
      }
    }

    /// <summary>
    /// Same as Play but in Download mode: entries on disk are skipped and missing ones are queued.
    /// </summary>
    private void ButtonPlaylistDownload_Click(object sender, RoutedEventArgs e)
    {
      if (_playlist != null && _playlist.Children.Count > 0)
      {
        HidePlayList();
        _shutdownWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionShutdown;
        _repeatWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionRepeat;
        _playlistMode = PlaylistMode.Download;
        PlayYouTubeVideo(_playlist, true);
      }
    }

    /// <summary>
    /// Empties both the list and the saved file; with a null playlist only the rows are cleared and
    /// nothing is saved.
    /// </summary>
    private void ButtonPlaylistClear_Click(object sender, RoutedEventArgs e)
    {
      if (_playlist != null)
      {
        _playlist.Children.Clear();
      }
      ListBoxPlaylist.Items.Clear();
      SavePlayList();
    }

    /// <summary>
    /// Orders the entries by random keys from 0 to 999; OrderBy is stable, so entries that draw the
    /// same key keep their relative order. It needs at least two entries, moves the selection to
    /// the top and saves the result.
    /// </summary>
    private void ButtonPlaylistShuffle_Click(object sender, RoutedEventArgs e)
    {
      if (_playlist != null && _playlist.Children.Count > 1)
      {
        Random random = new Random();
        _playlist.Children = _playlist.Children.OrderBy(item => random.Next(1000)).ToList();
        RefreshPlaylist();
        ListBoxPlaylist.SelectedIndex = 0;
        SavePlayList();
      }
    }

    /// <summary>
    /// Sorts by title ascending; if the list is already in that order it sorts descending instead,
    /// so pressing twice toggles. The check compares entries by reference, position by position.
    /// </summary>
    private void ButtonPlaylistSort_Click(object sender, RoutedEventArgs e)
    {
      if (_playlist != null && _playlist.Children.Count > 1)
      {
        var sortedItems = _playlist.Children.OrderBy(item => item.Title).ToList();
        bool alreadySorted = true;
        for (int i = 0; i < sortedItems.Count; i++) 
        {
          if (alreadySorted && sortedItems[i] != _playlist.Children[i])
          {
            alreadySorted = false;
          }
        }
        if (alreadySorted)
        {
          sortedItems = _playlist.Children.OrderByDescending(item => item.Title).ToList();
        }
        _playlist.Children = sortedItems;
        RefreshPlaylist();
        ListBoxPlaylist.SelectedIndex = 0;
        SavePlayList();
      }
    }

    /// <summary>
    /// Cycles None, Shutdown, Repeat and back to None; any other text also resets to None.
    /// </summary>
    private void ButtonPlaylistFinishedAction_Click(object sender, RoutedEventArgs e)
    {
      if (ButtonPlaylistFinishedAction.Content.ToString() == ActionNone)
      {
        ButtonPlaylistFinishedAction.Content = ActionShutdown;
      }
      else if (ButtonPlaylistFinishedAction.Content.ToString() == ActionShutdown)
      {
        ButtonPlaylistFinishedAction.Content = ActionRepeat;
      }
      else
      {
        ButtonPlaylistFinishedAction.Content = ActionNone;
      }
    }

    /// <summary>
    /// Selects the first row if none is selected, then slides the playlist up from below the page
    /// into a 50-pixel margin, the opposite way to the command panel. When UseMp4StreamIfAvailable
    /// is set, the Download and Stop download buttons swap according to whether a download is
    /// running.
    /// </summary>
    private void ShowPlayList()
    {
      _screensaverTimer.Stop();

      if (ListBoxPlaylist.SelectedIndex < 0 && ListBoxPlaylist.Items.Count > 0)
      {
        ListBoxPlaylist.SelectedIndex = 0;
      }

      _animating = true;
      GridPlaylist.Visibility = Visibility.Visible;

      Thickness startMargin = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));
      Thickness endMargin = new Thickness(50);

      AnimationHelper helper = new AnimationHelper();
      helper.AnimateThicknessBounce(GridPlaylist, startMargin, endMargin, true, delegate
      {
        _animating = false;
        FireLastKeyPressedWhileAnimating();
      });

      if (StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable)
      {
        if (_downloadingItem == null)
        {
          ButtonPlaylistDownload.Visibility = Visibility.Visible;
          ButtonPlaylistStopDownload.Visibility = Visibility.Collapsed;
        }
        else
        {
          ButtonPlaylistDownload.Visibility = Visibility.Collapsed;
          ButtonPlaylistStopDownload.Visibility = Visibility.Visible;
        }
      }

      ButtonPlaylistClose.FocusWhenReady();
    }

    /// <summary>
    /// Ignored during a slide-in; otherwise slides the panel back below the page in 0.3 s and then
    /// hides it.
    /// </summary>
    private void HidePlayList()
    {
      if (!_animating)
      {
        Thickness endMargin = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));

        ThicknessAnimation animation = new ThicknessAnimation(endMargin, TimeSpan.FromSeconds(.3));
        animation.Completed += HidePlayListCompleted;
        GridPlaylist.BeginAnimation(MarginProperty, animation);
      }
    }

    private void ButtonPlaylistClose_Click(object sender, RoutedEventArgs e)
    {
      HidePlayList();
    }

    private void HidePlayListCompleted(object sender, EventArgs e)
    {
      GridPlaylist.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Stops the playlist timer so a closed browser player does not advance the list, replaces the
    /// page and resumes other audio.
    /// </summary>
    private void ButtonFlvPlayerClose_Click(object sender, RoutedEventArgs e)
    {
      if (_playlistTimer != null)
      {
        _playlistTimer.Stop();
      }
      WebBrowserYouTube.NavigateToString("about:blank");
      GridFlvPlayer.Visibility = Visibility.Collapsed;
      StateNavigator.ResumeAudio();
    }

    /// <summary>
    /// Each feed button replaces _root with a newly loaded list and rebuilds the breadcrumb from
    /// it.
    /// </summary>
    private void ButtonShowMostPopular_Click(object sender, RoutedEventArgs e)
    {
      _root = new YouTubeItem("Most popular") { Children = YouTubeItem.LoadMostPopularVideos() };
      InitializeNavigation();
      HideYouTubePopupCommands();
    }

    private void ButtonShowMostRecent_Click(object sender, RoutedEventArgs e)
    {
      _root = new YouTubeItem("Most recent") { Children = YouTubeItem.LoadMostRecentVideos() };
      InitializeNavigation();
      HideYouTubePopupCommands();
    }

    private void ButtonShowTopRated_Click(object sender, RoutedEventArgs e)
    {
      _root = new YouTubeItem("Top rated") { Children = YouTubeItem.LoadTopRatedVideos() };
      InitializeNavigation();
      HideYouTubePopupCommands();
    }

    private void ButtonShowMostViewed_Click(object sender, RoutedEventArgs e)
    {
      _root = new YouTubeItem("Most viewed") { Children = YouTubeItem.LoadMostViewedVideos() };
      InitializeNavigation();
      HideYouTubePopupCommands();
    }

    /// <summary>
    /// Starts a new search at the first page. Pairs of spaces are collapsed once, so four spaces
    /// become two. A page of exactly 25 results shows Next 25 and a shorter page hides it; Previous
    /// 25 is hidden on the first page.
    /// </summary>
    private void ButtonSearch_Click(object sender, RoutedEventArgs e)
    {
      var search = TextBoxSearch.Text.Trim();
      if (search.Length > 0)
      {
        HideYouTubePopupCommands();
        ShowActionInfo("Searching for '" + search + "'...");
        _searchIndex = 0;
        search = search.Replace("  ", " ");
        _root = new YouTubeItem("Search: " + search) { Children = YouTubeItem.LoadVideosBySearch(search, 1) };
        InitializeNavigation();
        ButtonSearchPrevious25.Visibility = Visibility.Collapsed;
        if (_root.Children.Count == 25)
        {
          ButtonSearchNext25.Visibility = Visibility.Visible;
        }
        else
        {
          ButtonSearchNext25.Visibility = Visibility.Collapsed;
        }
      }
    }

    private void ButtonSearchPrevious25_Click(object sender, RoutedEventArgs e)
    {
      var search = TextBoxSearch.Text.Trim();
      if (search.Length > 0)
      {
        // On the first page the offset stays at 0, so Next 25 still gives the second page.
        if (_searchIndex >= 25)
        {
          _searchIndex -= 25;
          search = search.Replace("  ", " ");
          _root = new YouTubeItem("Search: " + search) { Children = YouTubeItem.LoadVideosBySearch(search, _searchIndex + 1) };
          InitializeNavigation();
          HideYouTubePopupCommands();
          ButtonSearchPrevious25.Visibility = Visibility.Visible;
          if (_root.Children.Count == 25)
          {
            ButtonSearchNext25.Visibility = Visibility.Visible;
          }
          else
          {
            ButtonSearchNext25.Visibility = Visibility.Collapsed;
          }
        }
      }
    }

    /// <summary>
    /// Moves the offset on by 25 and asks for that page, so from offset 0 the request starts at 26.
    /// Next 25 stays visible only while pages come back full.
    /// </summary>
    private void ButtonSearchNext25_Click(object sender, RoutedEventArgs e)
    {
      var search = TextBoxSearch.Text.Trim();
      if (search.Length > 0)
      {
        _searchIndex += 25;
        search = search.Replace("  ", " ");
        _root = new YouTubeItem("Search: " + search) { Children = YouTubeItem.LoadVideosBySearch(search, _searchIndex + 1) };
        InitializeNavigation();
        HideYouTubePopupCommands();
        ButtonSearchPrevious25.Visibility = Visibility.Visible;
        if (_root.Children.Count == 25)
        {
          ButtonSearchNext25.Visibility = Visibility.Visible;
        }
        else
        {
          ButtonSearchNext25.Visibility = Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// Deletes the selected item's thumbnail and video file; each delete is tried on its own, so a
    /// failure on one does not stop the other or the list updates below.
    /// </summary>
    private void ButtonYouTubePopupCommandsDelete_Click(object sender, RoutedEventArgs e)
    {
      YouTubeItem item = SelectedYouTubeItem;
      if (item != null && _root != null)
      {
          try
          {
            if (File.Exists(item.ThumbnailImageFile))
            {
              File.Delete(item.ThumbnailImageFile);
            }
          }
          catch (Exception)
          { }
          try
          {
            if (File.Exists(item.FileName))
            {
              File.Delete(item.FileName);
            }
          }
          catch (Exception)
          { }

          // The item is removed, matched by VideoId, from the downloads list and the playlist,
          // and from the shown root, which may be the downloads list itself, after the check.
          // Each list that changes is saved.
          if (_downloadedVideos != null && _downloadedVideos.Children.Contains(item))
          {
            _downloadedVideos.Children.RemoveAll(p => p.VideoId == item.VideoId);
            SaveDownloadedFileList();
          }
          _root.Children.Remove(item);
          if (_playlist != null && _playlist.Children.Count > 0)
          {
            _playlist.Children.RemoveAll(p => p.VideoId == item.VideoId);
            SavePlayList();
            RefreshPlaylist();
          }

          InitializeNavigation();
          HideYouTubePopupCommands();
      }
    }

    /// <summary>
    /// Appends the selected tile's item to the playlist, creating the list if needed; the same item
    /// may be added more than once. A single row is appended instead of a rebuild, and the list is
    /// saved.
    /// </summary>
    private void ButtonYouTubePopupCommandsAddToPlaylist_Click(object sender, RoutedEventArgs e)
    {
      YouTubeItem item = SelectedYouTubeItem;
      if (item != null)
      {
        if (_playlist == null)
        {
          _playlist = new YouTubeItem();
        }
        _playlist.Children.Add(item);
        AddPlaylistItem(item);

        HideYouTubePopupCommands();
        SavePlayList();
        ShowActionInfo("Added to playlist/download queue");
      }
    }

    /// <summary>
    /// Up leaves the search box by closing the command panel, and Down moves focus to the next
    /// control below; marking them handled keeps the text box from using the arrows itself.
    /// </summary>
    private void TextBoxSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Up)
      {
        HideYouTubePopupCommands();
        e.Handled = true;
      }
      else if (e.Key == Key.Down)
      {
        TextBoxSearch.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
        e.Handled = true;
      }
    }

    /// <summary>
    /// Shows a centered popup with a countdown label and a Cancel button, then starts the
    /// one-second timer. The label is captured in the tick handler, so each countdown updates its
    /// own label.
    /// </summary>
    private void ShutdownInTwentyfiveSeconds()
    {
      GridPopupContent.Children.Clear();

      GridPopup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      GridPopup.VerticalAlignment = System.Windows.VerticalAlignment.Center;

      StackPanel buttonStackPanel = new StackPanel();
      buttonStackPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      buttonStackPanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      buttonStackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;

      Label label = new Label();
      label.Content = "Shutting down in 25 seconds...";
      label.FontSize = 40;
      label.Foreground = new SolidColorBrush(Colors.White);
      label.Margin = new Thickness(2, 100, 2, 2);
      label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      label.VerticalAlignment = System.Windows.VerticalAlignment.Top;
      GridPopupContent.Children.Add(label);

      Button buttonCancel = new Button();
      buttonCancel.Style = (Style)FindResource("ButtonStyleNormal");
      buttonCancel.Foreground = new SolidColorBrush(Colors.White);
      buttonCancel.FontSize = 25;
      buttonCancel.Content = "Cancel";
      buttonCancel.Click += ButtonShutdownCancel_Click;
      buttonStackPanel.Children.Add(buttonCancel);
      GridPopupContent.Children.Add(buttonStackPanel);

      // show popup
      MakePopupVisibleButLowOpacity();
      DoubleAnimation animation = new DoubleAnimation(.0, 1, TimeSpan.FromSeconds(.3));
      animation.Completed += delegate
      {
        buttonCancel.Focus();
      };
      GridPopup.BeginAnimation(OpacityProperty, animation);
      ShowPopupBackground();

      // start shutdown in 25 seconds; the handler of an earlier popup is removed first
      _shutdownSeconds = 25;
      _shutDownTimer.Tick -= _shutDownTimerTick;
      _shutDownTimerTick = delegate
      {
        ShutDownTimerTick(label);
      };
      _shutDownTimer.Tick += _shutDownTimerTick;
      _shutDownTimer.Start();

    }

    /// <summary>
    /// Counts down one per tick and shuts down on the tick after reaching zero: from 25, ticks 1 to
    /// 25 show 24 down to 0, and tick 26 calls Utility.Shutdown, about 26 seconds in.
    /// </summary>
    private void ShutDownTimerTick(Label label)
    {
      if (_shutdownSeconds > 0)
      {
        _shutdownSeconds--;
        label.Content = string.Format("Shutting down in {0} seconds...", _shutdownSeconds);
      }
      else
      {
        Utility.Shutdown();
      }
    }

    /// <summary>
    /// Cancel also sets the finish action back to None, so the next playlist run does not start
    /// another countdown.
    /// </summary>
    private void ButtonShutdownCancel_Click(object sender, RoutedEventArgs e)
    {
      _shutDownTimer.Stop();
      ButtonPlaylistFinishedAction.Content = ActionNone;
      HidePopup();
    }
    private void HidePopup()
    {
      DoubleAnimation animation = new DoubleAnimation(1, .0, TimeSpan.FromSeconds(.4));
      animation.Completed += HidePopupCompleted;
      GridPopup.BeginAnimation(OpacityProperty, animation);
      HidePopupBackground();
    }

    private void TextBoxSearch_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        ButtonSearch_Click(null, null);
      }
    }

    /// <summary>
    /// Only requests cancellation; ReadWriteStream sees it at the next block, and
    /// Worker_DownloadCompleted then deletes the partial file and stops the queue.
    /// </summary>
    private void ButtonPlaylistStopDownload_Click(object sender, RoutedEventArgs e)
    {
      if (_worker != null)
      {
        ShowActionInfo("Download stopped");
        _worker.CancelAsync();
      }
      RefreshPlaylist();
    }

    /// <summary>
    /// Set by Play and Download; in Download mode PlayYouTubeVideo queues missing files instead of
    /// streaming them and skips those already on disk.
    /// </summary>
    private enum PlaylistMode
    {
      Play,
      Download
    }
  }
}
