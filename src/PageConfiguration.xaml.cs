/*
 * Builds the media center's settings screen and keeps its controls and the shared configuration
 * (StateNavigator.Configuration) in step. The constructor fills each module's controls from the
 * configuration, and Start hooks remote or keyboard input and builds the module strip, skin,
 * screensaver and photo transition choices. Selecting a module image shows that module's panel;
 * for music, photos and video it also points four fields at that module's file-type and folder
 * lists, and the add and remove handlers edit those. A folder-picker overlay lets the user browse
 * drives, collect folders and then commit them. Leaving through the menu button, Back or Clear, or
 * the context menu's "Main menu" entry copies the controls back into the configuration, saves it
 * and returns to the main menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MultiMediaCenter.RemoteControl;

namespace MultiMediaCenter
{
  public partial class PageConfiguration 
  {
    /// <summary>
    /// The file-type list of the module selected last among music, photos and video. It is assigned
    /// only in panelModules_SelectedIndexChanged, so until one of those three modules has been
    /// selected it holds nothing. Other modules leave it pointing at the previous one.
    /// </summary>
    private List<string> _currentFileTypes;
    /// <summary>
    /// The list box that shows _currentFileTypes. The add and remove file-type handlers change both
    /// together so the list and its display match.
    /// </summary>
    private ListBox _currentListBoxFileTypes;
    /// <summary>
    /// The source-folder list of the module selected last among music, photos and video. The folder
    /// popup's OK handler and ButtonRemoveFolder_Click replace its contents.
    /// </summary>
    private List<string> _currentSourceFolders;
    /// <summary>
    /// The list box that shows _currentSourceFolders. It is kept in step with that list by the same
    /// handlers.
    /// </summary>
    private ListBox _currentListBoxFoldersToScan;

    /// <summary>
    /// Handlers are wired here in code rather than in markup. Every Initialize* call reads the
    /// configuration once at construction, before Start runs. The page and PanelModules each get
    /// their own menu from a separate MakeContextMenu call.
    /// </summary>
    public PageConfiguration()
    {
      InitializeComponent();

      PanelModules.SelectedIndexChanged += panelModules_SelectedIndexChanged;
      ComboBoxExitconfigurationAction.SelectionChanged += ComboBoxGlobalConfigurationExitAction_SelectionChanged;
      ListBoxChooseFolderDrives.MouseDoubleClick += ListBoxChooseFolderDrives_MouseDoubleClick;

      // InitializeVideoConfiguration adds font, size and margin items without clearing those combo
      // boxes first. The shown code calls it only here.
      InitializeVideoConfiguration();
      InitializePhotosConfiguration();
      InitializeMusicConfiguration();
      InitializeYouTubeConfiguration();
      InitializeDvdConfiguration();
      ContextMenu = MakeContextMenu();
      PanelModules.ContextMenu = MakeContextMenu();
      Loaded += PageConfiguration_Loaded;
    }

    private void PageConfiguration_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Applies the chosen skin at once instead of waiting for the save. The Tag is "random" for the
    /// first entry and a skin file path for every other entry, as set in InitializeElements.
    /// </summary>
    private void ComboBoxGlobalConnfigurationSkin_DropDownClosed(object sender, EventArgs e)
    {
      if(ComboBoxGlobalConfigurationSkin.SelectedItem != null )
      {
        ComboBoxItem item = ComboBoxGlobalConfigurationSkin.SelectedItem as ComboBoxItem;
        StateNavigator.LoadSkin(item.Tag.ToString());
      }
    }

    /// <summary>
    /// Copies the two music flags into their check boxes. It rebuilds both list boxes from the
    /// configuration's lists, clearing them first so a repeated call does not add duplicates.
    /// </summary>
    private void InitializeMusicConfiguration()
    {
      CheckBoxMusicMenuItemVisible.IsChecked = StateNavigator.Configuration.Music.IsActive;
      CheckBoxMusicAutoScan.IsChecked = StateNavigator.Configuration.Music.AutoScan;

      ListBoxMusicFileTypes.Items.Clear();
      foreach(string s in StateNavigator.Configuration.Music.FileTypes)
      {
        ListBoxMusicFileTypes.Items.Add(new ListBoxItem() { Content = s });
      }

      ListBoxMusicFoldersToScan.Items.Clear();
      foreach(string s in StateNavigator.Configuration.Music.SourceFolders)
      {
        ListBoxMusicFoldersToScan.Items.Add(new ListBoxItem() { Content = s });
      }
    }

    /// <summary>
    /// Works the same way as InitializeMusicConfiguration, but reads the photos settings.
    /// </summary>
    private void InitializePhotosConfiguration()
    {
      CheckBoxPhotosAutoScan.IsChecked = StateNavigator.Configuration.Photos.AutoScan;
      CheckBoxPhotosMenuItemVisible.IsChecked = StateNavigator.Configuration.Photos.IsActive;

      ListBoxPhotoFileTypes.Items.Clear();
      foreach(string s in StateNavigator.Configuration.Photos.FileTypes)
      {
        ListBoxPhotoFileTypes.Items.Add(new ListBoxItem() { Content = s });
      }

      ListBoxPhotosFoldersToScan.Items.Clear();
      foreach(string s in StateNavigator.Configuration.Photos.SourceFolders)
      {
        ListBoxPhotosFoldersToScan.Items.Add(new ListBoxItem() { Content = s });
      }
    }

    /// <summary>
    /// Builds a three-entry menu. Only "Main menu" goes through SaveAndGotoMainMenu and so saves
    /// the edits first. Minimize and Exit call StateNavigator directly, without SaveConfiguration.
    /// </summary>
    private ContextMenu MakeContextMenu()
    {
      var mnuPageHome = Utility.GetContextMenu();

      var menuItem = Utility.MakeMenuItem("Main menu");
      menuItem.Click += delegate { SaveAndGotoMainMenu(); };
      mnuPageHome.Items.Add(menuItem);

      menuItem = Utility.MakeMenuItem("Minimize");
      menuItem.Click += delegate { StateNavigator.Minimize(); };
      mnuPageHome.Items.Add(menuItem);

      menuItem = Utility.MakeMenuItem("Exit");
      menuItem.Click += delegate { StateNavigator.Exit(); };
      mnuPageHome.Items.Add(menuItem);
      return mnuPageHome;
    }

    /// <summary>
    /// Writes the chosen item's Tag straight into the configuration. It is persisted later, when
    /// SaveConfiguration calls Save. With nothing selected, SelectedIndex is -1 and the value
    /// stored is "None".
    /// </summary>
    private void ComboBoxGlobalConfigurationExitAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if( ComboBoxExitconfigurationAction.SelectedIndex >= 0 )
      {
        StateNavigator.Configuration.MainMenu.ExitAction = (ComboBoxExitconfigurationAction.SelectedItem as ComboBoxItem).Tag.ToString();
      }
      else
      {
        StateNavigator.Configuration.MainMenu.ExitAction = "None";
      }
     
    }

    /// <summary>
    /// Runs when the module strip's selection changes. It hides all seven settings panels and then
    /// shows the one matching the selected image's module.
    /// </summary>
    private void panelModules_SelectedIndexChanged(object sender, RoutedEventArgs e)
    {
      Image image = PanelModules.SelectedItem as Image;
      if (image != null)
      {
        MmcModule module = image.Tag as MmcModule;
        LabelSelectedMenuItem.Content = module.Text;

        StackPanelGlobalConfiguration.Visibility = Visibility.Hidden;

        StackPanelMusicConfiguration.Visibility = Visibility.Hidden;
        StackPanelPhotosConfiguration.Visibility = Visibility.Hidden;
        StackPanelVideoConfiguration.Visibility = Visibility.Hidden;
        StackPanelExitConfiguration.Visibility = Visibility.Hidden;
        StackPanelYouTubeConfiguration.Visibility = Visibility.Hidden;
        StackPanelDvdConfiguration.Visibility = Visibility.Hidden;

        // The match ignores case, so a module text of "Music" becomes "music". Text outside these
        // seven cases leaves every panel hidden and the current-list fields unchanged.
        switch (module.Text.ToLower())
        {
          case "configuration":
            InitializeGlobalConfiguration();
            StackPanelGlobalConfiguration.Visibility = Visibility.Visible;
            break;
          case "music":
            StackPanelMusicConfiguration.Visibility = Visibility.Visible;
            // From here on, the file-type and folder handlers edit whatever lists and list boxes
            // these four fields hold, which for this case are the music ones.
            _currentFileTypes = StateNavigator.Configuration.Music.FileTypes;
            _currentListBoxFileTypes = ListBoxMusicFileTypes;
            _currentSourceFolders = StateNavigator.Configuration.Music.SourceFolders;
            _currentListBoxFoldersToScan = ListBoxMusicFoldersToScan;
            break;
          case "photos":
            StackPanelPhotosConfiguration.Visibility = Visibility.Visible;
            _currentFileTypes = StateNavigator.Configuration.Photos.FileTypes;
            _currentListBoxFileTypes = ListBoxPhotoFileTypes;
            _currentSourceFolders = StateNavigator.Configuration.Photos.SourceFolders;
            _currentListBoxFoldersToScan = ListBoxPhotosFoldersToScan;
            break;
          case "video":
            StackPanelVideoConfiguration.Visibility = Visibility.Visible;
            _currentFileTypes = StateNavigator.Configuration.Video.FileTypes;
            _currentListBoxFileTypes = ListBoxVideoFileTypes;
            _currentSourceFolders = StateNavigator.Configuration.Video.SourceFolders;
            _currentListBoxFoldersToScan = ListBoxVideoFoldersToScan;
            break;
          case "exit":
            InitializeExitConfiguration();
            StackPanelExitConfiguration.Visibility = Visibility.Visible;
            break;
          case "youtube":
            StackPanelYouTubeConfiguration.Visibility = Visibility.Visible;
            break;
          case "dvd":
            StackPanelDvdConfiguration.Visibility = Visibility.Visible;
            break;
        }
      }
    }

    /// <summary>
    /// Registers the button handler with StateNavigator and then rebuilds the elements that depend
    /// on the current modules, skins and configuration.
    /// </summary>
    public void Start()
    {
      StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
      InitializeElements();
    }
    /// <summary>
    /// Rebuilds the module strip with one Image per module and then lets PanelModules set up its
    /// initial selection. It refills the skin, screensaver-minutes and photo-transition combo
    /// boxes, each cleared first, and marks the configured value in each as selected.
    /// </summary>
    private void InitializeElements()
    {
      PanelModules.Children.Clear();
      foreach (var module in StateNavigator.GetAllModules())
      {
        PanelModules.Children.Add(MakeUIElement(module));
      }

      PanelModules.InitializeSelectedItem();

      ComboBoxGlobalConfigurationSkin.Items.Clear();

      // The random entry comes first. It is preselected when the configured skin equals "Random",
      // ignoring case.
      ComboBoxItem item = new ComboBoxItem() { Content = "<Random skin>", Tag = "random" };
      if( string.Compare(StateNavigator.Configuration.Skin, "Random",true) == 0)
      {
        item.IsSelected = true;
      }
      ComboBoxGlobalConfigurationSkin.Items.Add(item);
      
      foreach (string file in StateNavigator.GetSkinFiles())
      {
        // Each skin item shows the file name without its extension but keeps the full path in Tag.
        // That path is compared with the configured skin, ignoring case, to choose the selection.
        item = new ComboBoxItem() { Content = Path.GetFileNameWithoutExtension(file), Tag = file };
        if (string.Compare(file, StateNavigator.Configuration.Skin, true) == 0)
        {
          item.IsSelected = true;
        }
        ComboBoxGlobalConfigurationSkin.Items.Add(item);
      }

      ComboBoxGlobalConfigurationScreensaverMinutes.Items.Clear();
      // Offers 5 to 60 minutes inclusive, because n stops before 61, giving 56 items. A configured
      // value outside that range leaves nothing selected. The int is kept in Tag for the drop-down
      // handler to convert back.
      for(int n=5; n<61;n++)
      {
        ComboBoxItem comboboxItem = new ComboBoxItem { Content = n.ToString(),Tag = n};
        if(n == StateNavigator.Configuration.ScreensaverWaitMinutes)
        {
          comboboxItem.IsSelected = true;
        }
        ComboBoxGlobalConfigurationScreensaverMinutes.Items.Add(comboboxItem);
      }

      ComboBoxPhotosTransition.Items.Clear();
      foreach(string s in Enum.GetNames(typeof(PhotoConfigurationTransition)))
      {
        // Each item shows an enum name and carries the parsed value in Tag. It is selected when
        // that name equals the configured TransitionEffect's name.
        ComboBoxItem it = new ComboBoxItem() { Content = s,Tag = Enum.Parse(typeof(PhotoConfigurationTransition),s)};
        if(s == StateNavigator.Configuration.Photos.TransitionEffect.ToString())
        {
          it.IsSelected = true;
        }
        ComboBoxPhotosTransition.Items.Add(it);
      }

      // When no name matched, the first transition is selected so the control always has a
      // selection. SaveConfiguration reads that selection's text back with Enum.Parse.
      if( ComboBoxPhotosTransition.SelectedIndex < 0 )
      {
        ComboBoxPhotosTransition.SelectedIndex = 0;
      }
    }

    /// <summary>
    /// The module travels in the image's Tag. panelModules_SelectedIndexChanged reads it back to
    /// choose the panel.
    /// </summary>
    private UIElement MakeUIElement(MmcModule module)
    {
      Image image = new Image();
      image.Style = module.ImageStyle;
      image.Tag = module;
      image.MouseLeftButtonDown += ModuleImageMouseLeftButtonDown;

      return image;
    }

    /// <summary>
    /// Clicking an image makes it the strip's selection. The event is marked handled only when the
    /// selection actually changes; clicking the image that is already selected leaves it unhandled.
    /// </summary>
    private void ModuleImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      UIElement element = sender as UIElement;
      if (element != null && PanelModules.SelectedItem != element)
      {
        PanelModules.SelectedItem = element;
        e.Handled = true;
      }
    }

    /// <summary>
    /// Keeps fixed, removable and network drives that report ready, sorted by name, so "C:\" comes
    /// before "D:\". The query is deferred, so the ready check runs when a caller enumerates the
    /// result.
    /// </summary>
    public IEnumerable<DriveInfo> GetDrives()
    {
      var drives = DriveInfo.GetDrives().Where(driveInfo => (driveInfo.DriveType == DriveType.Fixed || driveInfo.DriveType == DriveType.Removable || driveInfo.DriveType == DriveType.Network) && driveInfo.IsReady);
      var orderedDrives = drives.OrderBy(driveInfo => driveInfo.Name);
      return orderedDrives;
    }

    private void InitializeGlobalConfiguration()
    {
    }

    /// <summary>
    /// Sizes run from 12 to 71 (60 items) and bottom margins from 0 to 99 (100 items), and font
    /// names come from the installed system font families. Each stored value is then matched by its
    /// text, so a configured SubtitleFontSize of 24 selects the item "24".
    /// </summary>
    private void InitializeVideoConfiguration()
    {
      for (int nSize = 12; nSize < 72; nSize++)
      {
        ComboBoxSubtitleFontSize.Items.Add(new ComboBoxItem() { Content = nSize.ToString() });
      }

      for(int i=0;i<100;i++)
      {
        ComboBoxSubtitleBottomMargin.Items.Add(new ComboBoxItem() { Content = i.ToString() });
      }

      foreach( FontFamily family in Fonts.SystemFontFamilies)
      {
        ComboBoxSubtitleFontName.Items.Add(new ComboBoxItem() { Content = family.Source });
      }

      ListBoxVideoFoldersToScan.Items.Clear();
      foreach (string s in StateNavigator.Configuration.Video.SourceFolders)
      {
        ListBoxVideoFoldersToScan.Items.Add(new ListBoxItem() { Content = s });
      }

      ListBoxVideoFileTypes.Items.Clear();
      foreach (string s in StateNavigator.Configuration.Video.FileTypes)
      {
        ListBoxVideoFileTypes.Items.Add(new ListBoxItem() { Content = s });
      }

      foreach (ComboBoxItem item in ComboBoxSubtitleFontName.Items)
      {
        if( item.Content.ToString() == StateNavigator.Configuration.Video.SubtitleFontName )
        {
          item.IsSelected = true;
          break;
        }
      }

      // A configured size of 72 or more has no matching item, so nothing is selected.
      // SaveConfiguration then skips the size and keeps the stored value.
      foreach (ComboBoxItem item in ComboBoxSubtitleFontSize.Items)
      {
        if (item.Content.ToString() == StateNavigator.Configuration.Video.SubtitleFontSize.ToString())
        {
          item.IsSelected = true;
          break;
        }
      }

      foreach (ComboBoxItem item in ComboBoxSubtitleBottomMargin.Items)
      {
        if (item.Content.ToString() == StateNavigator.Configuration.Video.SubtitleMarginBottom.ToString())
        {
          item.IsSelected = true;
          break;
        }
      }

      TextBoxSubtitleFontColor.Text = StateNavigator.Configuration.Video.SubtitleFontColor;

      CheckBoxMoviesMenuItemVisible.IsChecked = StateNavigator.Configuration.Video.IsActive;
      CheckBoxMoviesAutoScan.IsChecked = StateNavigator.Configuration.Video.AutoScan;
      CheckBoxUseSubtitles.IsChecked = StateNavigator.Configuration.Video.IsSubtitlesActive;

      InitializeVideoPlayerConfiguration();
    }

    /// <summary>
    /// "Internal" is always added first and preselected. Each external player that is found
    /// installed is added after it and selected when it matches the configured VideoPlayer. The
    /// display texts must equal the strings that SaveConfiguration and
    /// ComboBoxVideoPlayer_SelectionChanged compare against.
    /// </summary>
    private void InitializeVideoPlayerConfiguration()
    {
      ComboBoxVideoPlayer.Items.Clear();

      ComboBoxItem item1 = new ComboBoxItem();
      item1.Content = "Internal";
      item1.IsSelected = true;
      ComboBoxVideoPlayer.Items.Add(item1);

      if( ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.WindowsMediaPlayer))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Windows Media Player";
        item1.IsSelected = (StateNavigator.Configuration.Video.VideoPlayer == ExternalVideoPlayer.WindowsMediaPlayer);
        ComboBoxVideoPlayer.Items.Add(item1);
      }

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.MediaPlayerClassic))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Media Player Classic";
        item1.IsSelected = (StateNavigator.Configuration.Video.VideoPlayer == ExternalVideoPlayer.MediaPlayerClassic);
        ComboBoxVideoPlayer.Items.Add(item1);
      }

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.VlcPlayer))
      {
        item1 = new ComboBoxItem();
        item1.Content = "VLC media player";
        item1.IsSelected = StateNavigator.Configuration.Video.VideoPlayer == ExternalVideoPlayer.VlcPlayer;
        ComboBoxVideoPlayer.Items.Add(item1);
      }

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.ZoomPlayer))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Zoom Player";
        item1.IsSelected = StateNavigator.Configuration.Video.VideoPlayer == ExternalVideoPlayer.ZoomPlayer;
        ComboBoxVideoPlayer.Items.Add(item1);
      }
    }

    private void InitializeYouTubeConfiguration()
    {
      CheckBoxYouTubeUseMp4StreamIfAvailable.IsChecked = StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable;
      CheckBoxYouTubeMenuItemVisible.IsChecked = StateNavigator.Configuration.YouTube.IsActive;
    }
    /// <summary>
    /// Mirrors the video player list for DVD playback: "Internal" first, then each installed
    /// player, with the configured one selected. The texts must match the DVD mapping in
    /// SaveConfiguration.
    /// </summary>
    private void InitializeDvdConfiguration()
    {
      CheckBoxDvdMenuItemVisible.IsChecked = StateNavigator.Configuration.Dvd.IsActive;
      ComboBoxDvdPlayer.Items.Clear();

      ComboBoxItem item1 = new ComboBoxItem();
      item1.Content = "Internal";
      item1.IsSelected = true;
      ComboBoxDvdPlayer.Items.Add(item1);

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.WindowsMediaPlayer))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Windows Media Player";
        item1.IsSelected = StateNavigator.Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.WindowsMediaPlayer;
        ComboBoxDvdPlayer.Items.Add(item1);
      }

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.PowerDvd))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Power DVD";
        item1.IsSelected = StateNavigator.Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.PowerDvd;
        ComboBoxDvdPlayer.Items.Add(item1);
      }

      if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.ZoomPlayer))
      {
        item1 = new ComboBoxItem();
        item1.Content = "Zoom Player";
        item1.IsSelected = StateNavigator.Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.ZoomPlayer;
        ComboBoxDvdPlayer.Items.Add(item1);
      }
    }

    /// <summary>
    /// Selects the exit-action item whose display text equals the stored ExitAction, ignoring case.
    /// If nothing matches, the current selection is left as it is.
    /// </summary>
    private void InitializeExitConfiguration()
    {
      foreach (ComboBoxItem item in ComboBoxExitconfigurationAction.Items)
      {
        if (string.Compare(item.Content.ToString(), StateNavigator.Configuration.MainMenu.ExitAction, true) == 0)
        {
          ComboBoxExitconfigurationAction.SelectedItem = item;
        }
      }
    }

    /// <summary>
    /// While the folder picker is open, Back and Clear only close it and every other button is
    /// ignored, because of the early return. Otherwise Back and Clear save and leave, and Left and
    /// Right move along the module strip.
    /// </summary>
    private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
    {
      if (GridChooseFolder.Visibility == Visibility.Visible)
      {
        if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
        {
          GridChooseFolder.Visibility = Visibility.Hidden;
        }
        return;
      }

      if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
      {
        SaveAndGotoMainMenu();
      }
      else if (e.Button == MediaCenterButton.Left)
      {
        PanelModules.MoveLeft(false);
      }
      else if (e.Button == MediaCenterButton.Right)
      {
        PanelModules.MoveRight(false);
      }
    }

    /// <summary>
    /// Saves first, so the main menu is rebuilt only after the new values are in the configuration,
    /// and then navigates.
    /// </summary>
    private void SaveAndGotoMainMenu()
    {
      SaveConfiguration();
      StateNavigator.ReInitializeMenu();
      StateNavigator.Navigate(MmcPage.MainMenu);
    }

    /// <summary>
    /// Copies control state back into the configuration and then persists it with Save. A combo box
    /// with no selection, or a value that fails to parse, leaves the stored setting unchanged.
    /// Players are mapped back from their display text.
    /// </summary>
    private void SaveConfiguration()
    {
      if(ComboBoxSubtitleFontName.SelectedItem != null)
      {
        StateNavigator.Configuration.Video.SubtitleFontName = (ComboBoxSubtitleFontName.SelectedItem as ComboBoxItem).Content.ToString();
      }

      int nValue;
      if (ComboBoxSubtitleFontSize.SelectedItem != null && int.TryParse((ComboBoxSubtitleFontSize.SelectedItem as ComboBoxItem).Content.ToString(), out nValue))
      {
          StateNavigator.Configuration.Video.SubtitleFontSize = nValue;
      }

      if (ComboBoxSubtitleBottomMargin.SelectedItem != null && int.TryParse((ComboBoxSubtitleBottomMargin.SelectedItem as ComboBoxItem).Content.ToString(), out nValue))
      {
        StateNavigator.Configuration.Video.SubtitleMarginBottom = nValue;
      }

      StateNavigator.Configuration.Video.SubtitleFontColor = TextBoxSubtitleFontColor.Text;

      // IsChecked is a nullable bool. An indeterminate check box (null) is stored as false, and
      // the same applies to every flag below.
      StateNavigator.Configuration.Video.AutoScan = CheckBoxMoviesAutoScan.IsChecked.HasValue ? CheckBoxMoviesAutoScan.IsChecked.Value : false;
      StateNavigator.Configuration.Video.IsActive = CheckBoxMoviesMenuItemVisible.IsChecked.HasValue ? CheckBoxMoviesMenuItemVisible.IsChecked.Value : false;
      StateNavigator.Configuration.Video.IsSubtitlesActive = CheckBoxUseSubtitles.IsChecked.HasValue ? CheckBoxUseSubtitles.IsChecked.Value : false;

      // Any text not listed here, including "Internal", stores null for VideoPlayer.
      if ((ComboBoxVideoPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "VLC media player")
      {
        StateNavigator.Configuration.Video.VideoPlayer = ExternalVideoPlayer.VlcPlayer;
      }
      else if ((ComboBoxVideoPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Windows Media Player")
      {
        StateNavigator.Configuration.Video.VideoPlayer = ExternalVideoPlayer.WindowsMediaPlayer;
      }
      else if ((ComboBoxVideoPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Media Player Classic")
      {
        StateNavigator.Configuration.Video.VideoPlayer = ExternalVideoPlayer.MediaPlayerClassic;
      }
      else if ((ComboBoxVideoPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Zoom Player")
      {
        StateNavigator.Configuration.Video.VideoPlayer = ExternalVideoPlayer.ZoomPlayer;
      }
      else
      {
        StateNavigator.Configuration.Video.VideoPlayer = null;
      }

      StateNavigator.Configuration.Photos.AutoScan = CheckBoxPhotosAutoScan.IsChecked.HasValue ? CheckBoxPhotosAutoScan.IsChecked.Value : false;
      StateNavigator.Configuration.Photos.IsActive = CheckBoxPhotosMenuItemVisible.IsChecked.HasValue ? CheckBoxPhotosMenuItemVisible.IsChecked.Value : false;

      StateNavigator.Configuration.Music.AutoScan = CheckBoxMusicAutoScan.IsChecked.HasValue ? CheckBoxMusicAutoScan.IsChecked.Value : false;
      StateNavigator.Configuration.Music.IsActive = CheckBoxMusicMenuItemVisible.IsChecked.HasValue ? CheckBoxMusicMenuItemVisible.IsChecked.Value : false;

      StateNavigator.Configuration.YouTube.UseMp4StreamIfAvailable = CheckBoxYouTubeUseMp4StreamIfAvailable.IsChecked.HasValue ? CheckBoxYouTubeUseMp4StreamIfAvailable.IsChecked.Value : false;
      StateNavigator.Configuration.YouTube.IsActive = CheckBoxYouTubeMenuItemVisible.IsChecked.HasValue ? CheckBoxYouTubeMenuItemVisible.IsChecked.Value : false;

      StateNavigator.Configuration.Dvd.IsActive = CheckBoxDvdMenuItemVisible.IsChecked.HasValue ? CheckBoxDvdMenuItemVisible.IsChecked.Value : false;

      // Any DVD player text not listed here, including "Internal", stores null.
      if ((ComboBoxDvdPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Power DVD")
      {
        StateNavigator.Configuration.Dvd.DvdPlayer = ExternalVideoPlayer.PowerDvd;
      }
      else if ((ComboBoxDvdPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Windows Media Player")
      {
        StateNavigator.Configuration.Dvd.DvdPlayer = ExternalVideoPlayer.WindowsMediaPlayer;
      }
      else if ((ComboBoxDvdPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Zoom Player")
      {
        StateNavigator.Configuration.Dvd.DvdPlayer = ExternalVideoPlayer.ZoomPlayer;
      }
      else
      {
        StateNavigator.Configuration.Dvd.DvdPlayer = null;
      }

      // Turns the selected item's display name back into the enum value, for example the name
      // shown for a member parses back to that member.
      StateNavigator.Configuration.Photos.TransitionEffect = (PhotoConfigurationTransition) Enum.Parse(typeof(PhotoConfigurationTransition), (ComboBoxPhotosTransition.SelectedItem as ComboBoxItem).Content.ToString());

      StateNavigator.Configuration.Save();
    }

    /// <summary>
    /// Seeds the popup's working list with the current module's folders. Edits stay in that working
    /// list until OK copies them back.
    /// </summary>
    private void ButtonAddFolder_Click(object sender, RoutedEventArgs e)
    {
      ListBoxChooseSelectedFolders.Items.Clear();
      foreach (string s in _currentSourceFolders)
      {
        ListBoxChooseSelectedFolders.Items.Add(new ListBoxItem() { Content = s });
      }

      ShowChooseFolderPopup();
    }

    private void ButtonAddFileType_Click(object sender, RoutedEventArgs e)
    {
      ShowGridAddFileType();
    }

    private void ShowGridAddFileType()
    {
      GridAddFileType.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// After the selected entry is removed from the list box, the module's list is rebuilt from the
    /// items that remain, so the list and its display stay identical.
    /// </summary>
    private void ButtonRemoveFileType_Click(object sender, RoutedEventArgs e)
    {
      Utility.RemoveSelectedIndexFromListBox(_currentListBoxFileTypes);
      _currentFileTypes.Clear();
      foreach (ListBoxItem item in _currentListBoxFileTypes.Items)
      {
        _currentFileTypes.Add(item.Content.ToString());
      }
    }

    /// <summary>
    /// Reads the working list into strings, then replaces both the module's folder list and its
    /// list box with them, keeping their order. Finally it hides the overlay.
    /// </summary>
    private void ButtonPopupChooseFolderOK_Click(object sender, RoutedEventArgs e)
    {
      ShowChooseFolderPopup();

      List<string> listOfSelectedFolders = new List<string>();
      foreach (ListBoxItem item in ListBoxChooseSelectedFolders.Items)
      {
        listOfSelectedFolders.Add(item.Content.ToString());
      }

      _currentListBoxFoldersToScan.Items.Clear();
      _currentSourceFolders.Clear();

      foreach (string s in listOfSelectedFolders)
      {
        _currentSourceFolders.Add(s);
        _currentListBoxFoldersToScan.Items.Add(new ListBoxItem() { Content = s });
      }
      GridChooseFolder.Visibility = Visibility.Hidden;
    }


    private void ButtonPopupChooseFolderClose_Click(object sender, RoutedEventArgs e)
    {
      GridChooseFolder.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Opening the picker always resets the browser to the drive list, whatever folder it was
    /// showing before.
    /// </summary>
    private void ShowChooseFolderPopup()
    {
      GridChooseFolder.Visibility = Visibility.Visible;
      ListBoxChooseFolderDrivesInitialize();
    }

    private void ListBoxChooseFolderDrivesInitialize()
    {
      ListBoxChooseFolderDrives.Items.Clear();
      foreach (var driveInfo in GetDrives())
      {
        // Tag holds the drive's root directory. Its ToString gives the path, such as "C:\", that
        // the double-click handler browses into.
        ListBoxChooseFolderDrives.Items.Add(new ListBoxItem() { Content = driveInfo.Name, Tag = driveInfo.RootDirectory });
      }
    }

    /// <summary>
    /// Browses into the double-clicked entry's Tag path. A ".." entry with an empty Tag brings
    /// ListFolders back to the drive list.
    /// </summary>
    private void ListBoxChooseFolderDrives_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ListBoxItem item = ListBoxChooseFolderDrives.SelectedItem as ListBoxItem;
      if (item != null && item.Tag != null)
      {
        string path = item.Tag.ToString();
        if (path != null)
        {
          ListFolders(path);
        }
      }
    }

    /// <summary>
    /// Replaces the browser list with a ".." entry followed by the subfolders of folder, sorted by
    /// full path. An empty path shows the drive list instead.
    /// </summary>
    private void ListFolders(string folder)
    {
      if (folder.Length == 0)
      {
        ListBoxChooseFolderDrivesInitialize();
        return;
      }

      // Subfolders are listed sorted by full path; a folder that can't be read, such as a
      // protected one or a drive that went away, leaves the list as it is.
      string[] directories;
      try
      {
        directories = Directory.GetDirectories(folder);
      }
      catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
      {
        return;
      }
      var folders = directories.OrderBy(s => s);
      ListBoxChooseFolderDrives.Items.Clear();

      // For "C:\Music\Rock" the parent is "C:\Music". For a root such as "C:\" GetParent returns
      // null, so ".." gets an empty Tag, which leads back to the drive list.
      var parentDirectoryInfo = Directory.GetParent(folder);
      if (parentDirectoryInfo != null)
      {
        ListBoxChooseFolderDrives.Items.Add(new ListBoxItem() { Content = "..", Tag = parentDirectoryInfo.FullName });
      }
      else
      {
        ListBoxChooseFolderDrives.Items.Add(new ListBoxItem() { Content = "..", Tag = string.Empty });
      }

      foreach (string s in folders)
      {
        // Subfolders show and carry their full path, so a double-click browses deeper and the add
        // button stores the full path.
        ListBoxChooseFolderDrives.Items.Add(new ListBoxItem() { Content = s, Tag = s });
      }
    }

    /// <summary>
    /// Adds the highlighted browser entry's text to the working list. An exact duplicate returns
    /// early without change. Otherwise the list is rebuilt in sorted order, so adding "D:\" to
    /// ["C:\Music"] yields ["C:\Music", "D:\"].
    /// </summary>
    private void ButtonPopupChooseFolderAdd_Click(object sender, RoutedEventArgs e)
    {
      ListBoxItem item = ListBoxChooseFolderDrives.SelectedItem as ListBoxItem;
      if (item != null)
      {
        List<string> listOfStrings = new List<string>();

        foreach (ListBoxItem selectedItem in ListBoxChooseSelectedFolders.Items)
        {
          if (selectedItem.Content.ToString() == item.Content.ToString())
          {
            return;
          }
          listOfStrings.Add(selectedItem.Content.ToString());
        }

        listOfStrings.Add(item.Content.ToString());

        var orderedListOfStrings = listOfStrings.OrderBy(s => s);
        ListBoxChooseSelectedFolders.Items.Clear();
        foreach (string s in orderedListOfStrings)
        {
          ListBoxChooseSelectedFolders.Items.Add(new ListBoxItem() { Content = s });
        }
      }
    }
    
    /// <summary>
    /// Works the same way as ButtonRemoveFileType_Click, but for the module's folder list.
    /// </summary>
    private void ButtonRemoveFolder_Click(object sender, RoutedEventArgs e)
    {
      Utility.RemoveSelectedIndexFromListBox(_currentListBoxFoldersToScan);
      _currentSourceFolders.Clear();
      foreach (ListBoxItem item in _currentListBoxFoldersToScan.Items)
      {
        _currentSourceFolders.Add(item.Content.ToString());
      }
    }

    /// <summary>
    /// Saves first so that ApplySubtitleLabelStyle reads the values now in the controls; this also
    /// persists the whole configuration. The label then fades in over half a second.
    /// </summary>
    private void ButtonSubtitlePreview_Click(object sender, RoutedEventArgs e)
    {
      LabelSubtitlePreview.Style = (Style)FindResource("SubtitleLabel");
      SaveConfiguration();
      StateNavigator.Configuration.ApplySubtitleLabelStyle(LabelSubtitlePreview);

      var dAnimationPreview = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.5));
      dAnimationPreview.Completed += LabelSubtitlePreviewShowCompleted;
      LabelSubtitlePreview.BeginAnimation(OpacityProperty, dAnimationPreview);
    }

    /// <summary>
    /// Once the fade-in completes, the label fades back out over five seconds.
    /// </summary>
    private void LabelSubtitlePreviewShowCompleted(object sender, EventArgs e)
    {
      var dAnimationPreview = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(5));
      LabelSubtitlePreview.BeginAnimation(OpacityProperty, dAnimationPreview);
    }

    /// <summary>
    /// Normalises the entry before adding it, so " MP3 " becomes ".mp3". An empty entry or one
    /// already in the list adds nothing, and the dialog closes in every case.
    /// </summary>
    private void ButtonAddFileTypeOK_Click(object sender, RoutedEventArgs e)
    {
      string s = TextBoxAddFileType.Text.Trim().ToLower();
      if (s.Length > 0)
      {
        if (!s.StartsWith("."))
        {
          s = "." + s;
        }

        if (_currentFileTypes.IndexOf(s) < 0)
        {
          _currentFileTypes.Add(s);
          _currentListBoxFileTypes.Items.Add(new ListBoxItem() { Content = s });
        }
      }

      HideGridAddFileType();
    }

    private void ButtonAddFileTypeCancel_Click(object sender, RoutedEventArgs e)
    {
      HideGridAddFileType();
    }

    private void HideGridAddFileType()
    {
      GridAddFileType.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// The Tag holds the minutes as an int, set in InitializeElements. It is stored at once and
    /// persisted when SaveConfiguration calls Save.
    /// </summary>
    private void ComboBoxGlobalConfigurationScreensaverMinutes_DropDownClosed(object sender, EventArgs e)
    {
      if(ComboBoxGlobalConfigurationScreensaverMinutes.SelectedItem != null )
      {
        ComboBoxItem item = ComboBoxGlobalConfigurationScreensaverMinutes.SelectedItem as ComboBoxItem;
        StateNavigator.Configuration.ScreensaverWaitMinutes = Convert.ToInt32(item.Tag);
      }
    }

    private void ButtonMenu_Click(object sender, RoutedEventArgs e)
    {
      SaveAndGotoMainMenu();
    }

    /// <summary>
    /// Subtitle settings are shown only for the internal player and hidden for every external one.
    /// </summary>
    private void ComboBoxVideoPlayer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if((ComboBoxVideoPlayer.SelectedItem as ComboBoxItem).Content.ToString() == "Internal")
      {
        PanelSubtitleSettings.Visibility = Visibility.Visible;
      }
      else
      {
        PanelSubtitleSettings.Visibility = Visibility.Hidden;
      }
    }
  }
}
