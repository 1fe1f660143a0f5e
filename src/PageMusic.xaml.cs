/*
 * Browses a music library tree, plays its files through one MediaPlayer and keeps an ordered
 * playlist that is saved between runs. The library tree in _root comes from an XML cache file or
 * from a scan. A scan lists the configured folders, builds a new tree, and then fills tags and
 * thumbnails on a BackgroundWorker, reusing values from the previous tree where it can. Its
 * completion handler saves the cache, reloads it and rebuilds the breadcrumb. Each folder the user
 * enters is redrawn by AddElementsToMusicPanel. StackPanelNavigation holds the breadcrumb buttons,
 * and each button's Tag is the MusicItem it shows. Remote and keyboard buttons reach one handler
 * that serves open popups first, then navigation and playback; keys pressed while a popup slides
 * in are queued and replayed when the slide ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Orthogonal.NTag;
using System.Windows.Controls;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;
using MultiMediaCenter.RemoteControl;
using Forms = System.Windows.Forms;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace MultiMediaCenter
{
	public partial class PageMusic : Page
	{
		/// <summary>
		/// These three captions are also the stored setting. ButtonPlaylistFinishedAction_Click
		/// cycles the button through them, and ButtonPlaylistPlay_Click compares the caption text
		/// to set the flags, so changing a caption's wording changes which action runs.
		/// </summary>
		private const string ActionNone = "Finished action: None";
		private const string ActionShutdown = "Finished action: Shutdown";
		private const string ActionRepeat = "Finished action: Repeat";
		/// <summary>
		/// Root of the library tree. It is null until it is read from the cache or built by a scan,
		/// and RebuildXml replaces it as a whole.
		/// </summary>
		private MusicItem _root = null;
		/// <summary>
		/// Index in _playlist.Children of the track playing as part of the playlist. A value of -1
		/// means playback is not following the playlist, so MediaPlayer_MediaEnded stops instead of
		/// moving on.
		/// </summary>
		private int _playlistIndex = -1;
		private Forms.Timer _shutDownTimer = null;
		/// <summary>
		/// Set from the finished-action caption when the playlist is started, and read when the
		/// last entry ends.
		/// </summary>
		private bool _repeatWhenDone = false;
		private bool _shutdownWhenDone = false;
		/// <summary>
		/// Seconds left in the shutdown countdown; each tick of _shutDownTimer takes one off.
		/// </summary>
		private int _shutdownSeconds = 0;
		/// <summary>
		/// True while the information or playlist popup slides in. During that time hide requests
		/// are ignored and keys are held in _lastKeyPressedWhileAnimating until the slide's
		/// completion callback replays them.
		/// </summary>
		private bool _animating = false;
		private MediaCenterButton _lastKeyPressedWhileAnimating = MediaCenterButton.None;
		/// <summary>
		/// The playlist is a MusicItem whose Children hold the entries in play order, so it is
		/// saved with the same XmlSerializer as the library. ListBoxPlaylist is always rebuilt from
		/// it, which keeps list index i and Children[i] the same entry.
		/// </summary>
		private MusicItem _playlist;
		/// <summary>
		/// Written by the worker thread before it reports any progress, and read by
		/// worker_ProgressChanged on the UI thread.
		/// </summary>
		private int _totalCount;
		/// <summary>
		/// Exists only while the scan popup shows; HidePopupCompleted drops it, and RebuildXml
		/// writes to it.
		/// </summary>
		private Label _labelScanning;
		private BackgroundWorker _worker;
		/// <summary>
		/// Track whose artist and title the progress text shows.
		/// </summary>
		private MusicItem _currentlyPlaying;
		private Forms.Timer _playProgressTimer;
		private Forms.Timer _sliderTimer;
		/// <summary>
		/// Flat list of the previous tree's items. The worker looks items up here by file or folder
		/// name and copies their cached tags.
		/// </summary>
		private List<MusicItem> _oldItems = new List<MusicItem>();
		private MediaPlayer _mediaPlayer = new MediaPlayer();

		/// <summary>
		/// Wires the page's events and the player. The playlist starts empty here; LoadPlayList
		/// replaces it once the page has loaded.
		/// </summary>
		public PageMusic()
		{
			this.InitializeComponent();
			this.ContextMenu = MakeContextMenu();
			this.Loaded += new RoutedEventHandler(PageMusic_Loaded);
			PanelMusic.SelectedIndexChanged += new RoutedEventHandler(PanelMusic_SelectedIndexChanged);
			_playlist = new MusicItem();
			_mediaPlayer.MediaOpened += new EventHandler(MediaPlayer_MediaOpened);
			_mediaPlayer.MediaEnded += new EventHandler(MediaPlayer_MediaEnded);
			_playProgressTimer = new Forms.Timer();
			_playProgressTimer.Tick += new EventHandler(PlayProgressTimer_Tick);
			// Ticks every 500 ms on the UI thread, so the position text and progress bar update
			// twice a second.
			_playProgressTimer.Interval = 500;
		}

		public void Start()
		{
			// Registers RemoteOrKeyboard_ButtonPressed with StateNavigator so that remote and
			// keyboard buttons reach this page.
			StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
		}

		/// <summary>
		/// Routes a button by what is on screen. An open scan or shutdown popup, the information
		/// popup and the playlist popup each act only on their own close keys and swallow every
		/// other button. While a scan runs, that means only Back or Clear does anything. Navigation
		/// and playback keys act only when none of the three is open.
		/// </summary>
		private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
		{
			if (GridPopup.Visibility == Visibility.Visible)
			{
				if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
				{
					// Back during a scan cancels the worker. The worker stops at its next item
					// check, and RunWorkerCompleted leaves the cache as it was.
					if (_worker != null && _worker.IsBusy == true)
					{
						_worker.CancelAsync();
					}
					GoBack();
				}
				return;
			}

			if (GridMusicInformation.Visibility == Visibility.Visible)
			{
				// Up closes the information popup because it slid in from above; Down closes the
				// playlist, which slid in from below.
				if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back || e.Button == MediaCenterButton.Up)
				{
					HideMusicInformation();
				}
				return;
			}

			if (GridMusicPlaylist.Visibility == Visibility.Visible)
			{
				if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back || e.Button == MediaCenterButton.Down)
				{
					HideMusicPlayList();
				}
				return;
			}

			if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
			{
				GoBack();
			}
			else if (e.Button == MediaCenterButton.Left)
			{
				PanelMusic.MoveLeft(false);
			}
			else if (e.Button == MediaCenterButton.Right)
			{
				PanelMusic.MoveRight(false);
			}
			else if (e.Button == MediaCenterButton.Up)
			{
				if (GridMusicInformation.Visibility == Visibility.Visible)
				{
					HideMusicInformation();
				}
				else if (GridMusicPlaylist.Visibility != Visibility.Visible)
				{
					ShowMusicPlayList();
				}
			}
			else if (e.Button == MediaCenterButton.Down)
			{
				if (GridMusicPlaylist.Visibility == Visibility.Visible)
				{
					HideMusicPlayList();
				}
				else if (GridMusicInformation.Visibility != Visibility.Visible)
				{
					ShowMusicInformation();
				}
			}
			else if (e.Button == MediaCenterButton.Enter || e.Button == MediaCenterButton.Space)
			{
				SelectedItemProcessEnter();
			}
			else if (e.Button == MediaCenterButton.Pause)
			{
				PauseMusic();
			}
			else if (e.Button == MediaCenterButton.Stop)
			{
				StopMusic();
			}
			else if (e.Button == MediaCenterButton.Play)
			{
				// Play resumes when the player stands past position zero, as it does after a
				// pause. After Stop the position is zero, so Play instead starts the selected
				// tile's file from the beginning.
				if(_mediaPlayer != null)
				{
					TimeSpan ts = _mediaPlayer.Position;
					if (ts.TotalMilliseconds > 0)
					{
						_mediaPlayer.Play();
						return;
					}
				}
				PlayMusic(SelectedMusicItem);
			}
			else if (e.Button == MediaCenterButton.FastForward)
			{
				if (_mediaPlayer != null && _mediaPlayer.HasAudio == true)
				{
					if (_mediaPlayer.NaturalDuration.HasTimeSpan)
					{
						// Skips ahead 15 seconds, but only when the new position stays before the
						// track's end. For example, 1:50 in a 2:00 track does nothing.
						TimeSpan positionPlus15 = _mediaPlayer.Position + TimeSpan.FromSeconds(15);
						if (positionPlus15 < _mediaPlayer.NaturalDuration.TimeSpan)
						{
							_mediaPlayer.Position = positionPlus15;
						}
					}
				}
			}
			else if (e.Button == MediaCenterButton.Rewind)
			{
				if (_mediaPlayer != null && _mediaPlayer.HasAudio == true)
				{
					// Rewinds 15 seconds only when the result stays above zero. For example, at
					// 0:10 the result would be -0:05, so the position does not change and playback
					// does not jump to the start.
					TimeSpan positionMinus15 = _mediaPlayer.Position + TimeSpan.FromSeconds(-15);
					if (positionMinus15.TotalMilliseconds > 0)
					{
						_mediaPlayer.Position = positionMinus15;
					}
				}
			}
		}

		/// <summary>
		/// The breadcrumb holds the Menu button first and the library root second, so with two
		/// buttons or fewer Back leaves for the main menu. Otherwise the last button is removed,
		/// and the folder of the new last button is shown with the folder just left selected. For
		/// example, with the breadcrumb Menu, Music, Rock, Back removes Rock and shows Music with
		/// the Rock tile selected.
		/// </summary>
		private void GoBack()
		{
			if (StackPanelNavigation.Children.Count <= 2)
			{
				StateNavigator.Navigate(MmcPage.MainMenu);
			}
			else
			{
				// The removed button's Tag is the folder being left; it is passed on so that its
				// tile gets selected again.
				MusicItem goToBackMusicItem = (MusicItem)(StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] as Button).Tag;
				StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
				if (StackPanelNavigation.Children.Count == 1)
				{
					AddElementsToMusicPanel(_root, false, goToBackMusicItem);
				}
				else
				{
					UIElement lastElement = StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1];
					Button lastButton = lastElement as Button;
					if (lastButton != null)
					{
						AddElementsToMusicPanel((MusicItem)lastButton.Tag, false, goToBackMusicItem);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes the "x of y" counter and the info text for the selected tile. For a file, each
		/// tag that is not empty is listed, trimmed. For a folder, only its direct children are
		/// counted. For example, 2 subfolders and 3 files give "Folder contains 2 folders and 3
		/// audio files".
		/// </summary>
		private void PanelMusic_SelectedIndexChanged(object sender, RoutedEventArgs e)
		{
			MusicItem musicItem = SelectedMusicItem;
			if (musicItem == null)
			{
				LabelXOfY.Content = "No elements";
				TextBlockMusicInfo.Text = string.Empty;
			}
			else
			{
				LabelXOfY.Content = string.Format("{0} of {1}", PanelMusic.SelectedIndex + 1, PanelMusic.Children.Count);
				TextBlockMusicInfo.Text = string.Empty;
				if (musicItem.IsFile == true)
				{
					if (!string.IsNullOrEmpty(musicItem.Artist)) TextBlockMusicInfo.Text += "Artist: " + musicItem.Artist.Trim() + Environment.NewLine;
					if (!string.IsNullOrEmpty(musicItem.Title)) TextBlockMusicInfo.Text += "Title: " + musicItem.Title.Trim() + Environment.NewLine;
					TextBlockMusicInfo.Text += Environment.NewLine;
					if (!string.IsNullOrEmpty(musicItem.Genre)) TextBlockMusicInfo.Text += "Genre: " + musicItem.Genre.Trim() + Environment.NewLine;
					// year
					if (musicItem.Date != null) TextBlockMusicInfo.Text += "Year: " + musicItem.Date.Value.Year.ToString() + Environment.NewLine;
					if (!string.IsNullOrEmpty(musicItem.Album)) TextBlockMusicInfo.Text += "Album: " + musicItem.Album.Trim() + Environment.NewLine;
					if (!string.IsNullOrEmpty(musicItem.TrackNumber)) TextBlockMusicInfo.Text += "Track#: " + musicItem.TrackNumber.Trim() + Environment.NewLine;
				}
				else
				{
					// Counts direct children only; files inside subfolders are not included.
					int fileCount = (from i in musicItem.Children where i.IsFile == true select i).Count();
					int folderCount = musicItem.Children.Count - fileCount;
					if (folderCount > 0)
					{
						if(folderCount == 1)
						{
							TextBlockMusicInfo.Text = "Folder contains one folder";
						}
						else
						{
							TextBlockMusicInfo.Text = "Folder contains " + folderCount + " folders";
						}
					}
					string prefix = "Folder contains ";
					// When the folder count is already written, the file count is joined to it
					// with " and " instead of starting a new sentence.
					if (TextBlockMusicInfo.Text.Length > 0) prefix = " and ";
					if (fileCount > 0)
					{
						if (fileCount == 1)
						{
							TextBlockMusicInfo.Text += prefix + " one audio file";
						}
						else
						{
							TextBlockMusicInfo.Text += prefix + fileCount + " audio files";
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs on every load but builds state only while _root is null. With AutoScan on, the
		/// cached tree is read first so the scan can reuse its tags, and then a scan starts. With
		/// AutoScan off, a scan runs only when there is no cache; otherwise the cache is read and
		/// the breadcrumb is built if it is empty. The playlist is read once in each of the three
		/// cases, and the volume is set back to 0.5 on every load.
		/// </summary>
		private void PageMusic_Loaded(object sender, RoutedEventArgs e)
		{
			if (_root == null)
			{
				if (StateNavigator.Configuration.Music.AutoScan == true)
				{
					if (File.Exists(MusicItem.CacheXmlFile) == true)
					{
						_root = DeserializeMusic(MusicItem.CacheXmlFile);
					}
					// Scan only shows and fades in the popup; the rebuild itself begins when that
					// fade-in ends.
					Scan();
				}
				else if (File.Exists(MusicItem.CacheXmlFile) == false)
				{
					Scan();
				}
				else
				{
					LoadMusicXml();
					// A breadcrumb with at most one button means the root has not been added yet.
					if (StackPanelNavigation.Children.Count <= 1)
					{
						InitializeNavigation();
					}
				}
				LoadPlayList();
			}
			_mediaPlayer.Volume = 0.5;
		}

		/// <summary>
		/// Rebuilds the breadcrumb from scratch. The childless "Menu" item goes first and leaves
		/// the panel empty; the root goes next and fills the panel, so the breadcrumb ends as Menu
		/// followed by the root's title. GoBack and NavigationButton_Click rely on Menu being at
		/// index 0.
		/// </summary>
		private void InitializeNavigation()
		{
			StackPanelNavigation.Children.Clear();
			AddElementsToMusicPanel(new MusicItem() { Title = "Menu", Children = new List<MusicItem>() }, true);
			AddElementsToMusicPanel(_root, true);
		}

		/// <summary>
		/// EventHandler form, so the rebuild can follow the scan popup's fade-out animation.
		/// </summary>
		private void InitializeNavigation(object sender, EventArgs e)
		{
			InitializeNavigation();
		}

		private void AddElementsToMusicPanel(MusicItem item, bool addToNavigation)
		{
			AddElementsToMusicPanel(item, addToNavigation, null);
		}

		/// <summary>
		/// Replaces the panel with one tile per direct child of musicItem, folders first and then
		/// by title. Each tile is a Grid whose Tag is its MusicItem, which SelectedMusicItem and
		/// the reselection loop below cast back. After the tiles are added, the first tile is
		/// selected, or the tile holding lastMusicItem when one is given. A breadcrumb button can
		/// be added last.
		/// </summary>
		private void AddElementsToMusicPanel(MusicItem musicItem, bool addToNavigation, MusicItem lastMusicItem)
		{
			PanelMusic.Children.Clear();
			// Ordering by IsFile puts false before true, so folders come ahead of files.
			var list = from i in musicItem.Children orderby i.IsFile, i.Title select i;
			foreach (var child in list)
			{
				Grid gridBase = new Grid();
				Rectangle backGround = new Rectangle();
				backGround.Margin = new Thickness(2, 2, 2, 2);
				backGround.RadiusX = 10;
				backGround.RadiusY = 10;
				backGround.Fill = FindResource("SolidBrushPopupBackground") as SolidColorBrush;
				gridBase.Children.Add(backGround);

				StackPanel stackPanel = new StackPanel();
				stackPanel.Margin = new Thickness(5, 5, 5, 5);
				stackPanel.Orientation = Orientation.Vertical;

				Image image = new Image();
				image.Margin = new Thickness(2, 2, 2, 2);
				image.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
				image.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
				image.Tag = child;
				// A thumbnail is used only if its file still exists; otherwise the tile shows the
				// file or folder icon style.
				if (string.IsNullOrEmpty(child.ThumbnailImageFileName) == false && File.Exists(child.ThumbnailImageFileName) == true)
				{
					image.Source = child.ThumbnailImage;
				}
				else if (child.IsFile == true)
				{
					image.Style = FindResource("ImageMusicFile") as Style;
				}
				else
				{
					image.Style = FindResource("ImageMusicFolder") as Style;
				}
				stackPanel.Children.Add(image);
				Label label = new Label();
				label.Foreground = new SolidColorBrush(Colors.Black);
				label.Content = child.Title;
				label.FontSize = 14;
				label.Foreground = new SolidColorBrush(Colors.White);
				label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				label.Margin = new Thickness(2, 2, 2, 2);
				label.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
				stackPanel.Children.Add(label);
				gridBase.Children.Add(stackPanel);

				gridBase.Tag = child;

				Border border = new Border();
				border.BorderBrush = new SolidColorBrush(Color.FromRgb(250,250,250));
				border.BorderThickness = new Thickness(2);
				border.CornerRadius = new CornerRadius(10);
				gridBase.Children.Add(border);
				gridBase.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(PanelMusicElement_MouseLeftButtonDown);
				// adjust font size.
				if(image.Source != null)
				{
					Size size = new Size(double.PositiveInfinity, double.PositiveInfinity);
					// level 1
					label.Measure(size);
					label.Arrange(new Rect(label.DesiredSize));
					double factor = image.Source.Width / label.ActualWidth;
					label.FontSize = label.FontSize * factor;
					// level 2
					label.Measure(size);
					label.Arrange(new Rect(label.DesiredSize));
					if (image.Height > 40 &&  image.Source.Height/label.ActualHeight < 5)
					{
						factor = 5 / (image.Source.Height / label.ActualHeight);
						label.FontSize = label.FontSize / factor;
					}
				}
				PanelMusic.Children.Add(gridBase);
			}
			// Tiles are matched to lastMusicItem by reference. If no tile matches, this code
			// leaves the selection as it is; an empty panel gets no selection either.
			if (lastMusicItem == null)
			{
				if (PanelMusic.Children.Count > 0) PanelMusic.SelectedIndex = 0;
			}
			else
			{
				int i = 0;
				foreach (var child in PanelMusic.Children)
				{
					MusicItem musicBaseItem = (MusicItem)(child as Grid).Tag;
					if (musicBaseItem == lastMusicItem)
					{
						PanelMusic.SelectedIndex = i;
						break;
					}
					i++;
				}
			}
			if (addToNavigation == true)
			{
				// The button's Tag holds the folder shown here, so GoBack and
				// NavigationButton_Click can show it again.
				Button button = Utility.GetMMCButton(musicItem.Title);
				button.Tag = musicItem;
				button.Click += new RoutedEventHandler(NavigationButton_Click);
				button.Focusable = false;
				StackPanelNavigation.Children.Add(button);
			}
		}

		/// <summary>
		/// The Menu button leaves for the main menu. Any other button removes every breadcrumb
		/// after itself and shows its folder with the first tile selected. The loop ends because
		/// the clicked button is still in the list.
		/// </summary>
		private void NavigationButton_Click(object sender, RoutedEventArgs e)
		{
			if (StackPanelNavigation.Children[0] == sender)
			{
				StateNavigator.Navigate(MmcPage.MainMenu);
				return;
			}
			while (StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] != sender)
			{
				StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
			}
			MusicItem musicItem = (MusicItem)((Button)sender).Tag;
			AddElementsToMusicPanel(musicItem, false);
		}

		/// <summary>
		/// The first click on a tile selects it, and a click on the tile already selected opens it
		/// the way Enter does. Marking the event handled keeps the click from going on to parent
		/// elements.
		/// </summary>
		private void PanelMusicElement_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			UIElement uiElement = sender as UIElement;
			if(uiElement != null)
			{
				if (PanelMusic.SelectedItem == uiElement)
				{
					SelectedItemProcessEnter();
				}
				else
				{
					PanelMusic.SelectedItem = uiElement;
				}
				e.Handled = true;
			}
		}

		/// <summary>
		/// Enter on a file plays it; Enter on a folder goes into it and adds it to the breadcrumb.
		/// </summary>
		private void SelectedItemProcessEnter()
		{
			MusicItem musicItem = SelectedMusicItem;
			if (musicItem != null)
			{
				if (musicItem.IsFile == true)
				{
					// A single song ends without continuing into the playlist.
					_playlistIndex = -1;
					PlayMusic(musicItem);
					return;
				}
				AddElementsToMusicPanel(musicItem, true);
			}
		}

		/// <summary>
		/// Null when nothing is selected, including when the panel is empty.
		/// </summary>
		private MusicItem SelectedMusicItem
		{
			get
			{
				if (PanelMusic.SelectedIndex >= 0)
				{
					return (MusicItem)((Grid)(PanelMusic.Children[PanelMusic.SelectedIndex])).Tag;
				}
				return null;
			}
		}

		private ContextMenu MakeContextMenu()
		{
			ContextMenu contextMenu = Utility.GetContextMenu();
			MenuItem menuItem = Utility.MakeMenuItem("Open folder");
			menuItem.Click += delegate { OpenFolder(); };
			contextMenu.Items.Add(menuItem);
			menuItem = Utility.MakeMenuItem("Scan for new music");
			menuItem.Click += delegate { Scan(); };
			contextMenu.Items.Add(menuItem);
			Utility.ContextMenuAddSpacer(contextMenu);
			menuItem = Utility.MakeMenuItem("Main menu");
			menuItem.Click += delegate { StateNavigator.Navigate(MmcPage.MainMenu); };
			contextMenu.Items.Add(menuItem);
			menuItem = Utility.MakeMenuItem("Minimize");
			menuItem.Click += delegate { StateNavigator.Minimize(); };
			contextMenu.Items.Add(menuItem);
			menuItem = Utility.MakeMenuItem("Exit");
			menuItem.Click += delegate { StateNavigator.Exit(); };
			contextMenu.Items.Add(menuItem);
			return contextMenu;
		}

		/// <summary>
		/// For a file, FolderName is the same folder the information popup shows as its containing
		/// folder.
		/// </summary>
		private void OpenFolder()
		{
			MusicItem selectedItem = SelectedMusicItem;
			if (selectedItem != null)
			{
				Utility.OpenFolder(selectedItem.FolderName);
			}
		}

		/// <summary>
		/// Shows the status popup and fades it in over 0.3 s. The rebuild waits for
		/// ShowScanPopUpCompleted, so the popup is on screen before the folders are listed on the
		/// UI thread. It also means _labelScanning exists before RebuildXml writes to it.
		/// </summary>
		private void Scan()
		{
			GridPopupContent.Children.Clear();

			GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
			GridPopup.VerticalAlignment = VerticalAlignment.Center;

			_labelScanning = new Label();
			_labelScanning.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
			_labelScanning.Content = "Scanning for music - please wait...";
			_labelScanning.FontSize = 30;
			_labelScanning.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
			_labelScanning.HorizontalAlignment = HorizontalAlignment.Center;
			_labelScanning.Margin = new Thickness(2, 2, 2, 2);
			_labelScanning.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			GridPopupContent.Children.Add(_labelScanning);

			MakePopupVisibleButLowOpacity();

			DoubleAnimation doubleAnimation = new DoubleAnimation(0, 1.0, TimeSpan.FromSeconds(0.3));
			doubleAnimation.Completed += new EventHandler(ShowScanPopUpCompleted);
			GridPopup.BeginAnimation(OpacityProperty, doubleAnimation);
			ShowPopupBackground();
		}

		/// <summary>
		/// The popup becomes visible at zero opacity so the fade-in animates from nothing. The
		/// backdrop starts at half opacity.
		/// </summary>
		private void MakePopupVisibleButLowOpacity()
		{
			GridPopup.Opacity = 0;
			GridPopup.Visibility = Visibility.Visible;
			GridPopupBackground.Visibility = Visibility.Visible;
			RectangleGridPopupBackground.Opacity = 0.5;
		}

		private void ShowPopupBackground()
		{
			RectangleGridPopupBackground.Visibility = Visibility.Visible;
			DoubleAnimation animation = new DoubleAnimation(0.0, 0.5, TimeSpan.FromSeconds(0.3));
			RectangleGridPopupBackground.BeginAnimation(OpacityProperty, animation);
		}

		/// <summary>
		/// Fades the backdrop out over 0.4 s, the same length as the popup's fade-out.
		/// </summary>
		private void HidePopupBackground()
		{
			DoubleAnimation animation = new DoubleAnimation(0.5, 0.0, TimeSpan.FromSeconds(0.4));
			RectangleGridPopupBackground.BeginAnimation(OpacityProperty, animation);
		}

		private void ShowScanPopUpCompleted(object sender, EventArgs e)
		{
			RebuildXml();
		}

		/// <summary>
		/// Runs after a popup's fade-out: it hides both popup grids and drops their content,
		/// including the scanning label.
		/// </summary>
		private void HidePopupCompleted(object sender, EventArgs e)
		{
			GridPopup.Visibility = Visibility.Hidden;
			GridPopupBackground.Visibility = Visibility.Hidden;
			RectangleGridPopupBackground.Opacity = 0.5;
			GridPopupContent.Children.Clear();
			_labelScanning = null;
		}

		/// <summary>
		/// Reads the cache into _root, or starts a new build when there is no cache. After a
		/// successful scan the cache has just been written, so _root becomes the copy read back
		/// from disk.
		/// </summary>
		private void LoadMusicXml()
		{
			if (File.Exists(MusicItem.CacheXmlFile) == true)
			{
				_root = DeserializeMusic(MusicItem.CacheXmlFile);
			}
			else
			{
				RebuildXml();
			}
		}

		/// <summary>
		/// Read errors and malformed XML pass to the caller as exceptions; LoadPlayList catches
		/// them, while the cache reads do not.
		/// </summary>
		private MusicItem DeserializeMusic(string fileName)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(MusicItem));
			using (TextReader tr = new StreamReader(fileName))
			{
				return (MusicItem)serializer.Deserialize(tr);
			}
		}

		/// <summary>
		/// Overwrites the cache file with the current _root tree.
		/// </summary>
		private void SaveMusicXml()
		{
			XmlSerializer serializer = new XmlSerializer(typeof (MusicItem));
			TextWriter tw = new StreamWriter(MusicItem.CacheXmlFile);
			serializer.Serialize(tw, _root);
			tw.Close();
		}

		/// <summary>
		/// Takes a flat snapshot of the old tree before _root is replaced, so the worker can reuse
		/// its tags. Listing the files and building the tree happen on the calling thread; only
		/// reading tags and making thumbnails move to the worker. RebuildXml needs _labelScanning
		/// to exist, which Scan makes sure of.
		/// </summary>
		public void RebuildXml()
		{
			if (_root != null)
			{
				_oldItems = _root.AsList();
			}
			else
			{
				_oldItems = new List<MusicItem>();
			}
			List<MusicItem> musicItems = MusicItem.GetFileList(StateNavigator.Configuration.Music.FileTypes, StateNavigator.Configuration.Music.SourceFolders);
			_root = MusicItem.BuildTree(musicItems, "Music");
			_labelScanning.Content = "Collectiong meta information - please wait...";
			// A new worker is made on every rebuild; the cancel check in the button handler looks
			// at this field.
			_worker = new BackgroundWorker();
			_worker.DoWork += new DoWorkEventHandler(worker_DoWork);
			_worker.WorkerReportsProgress = true;
			_worker.WorkerSupportsCancellation = true;
			_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
			_worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
			_worker.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on the UI thread. ProgressPercentage carries the item count rather than a
		/// percentage, giving for example "for 120 of 800".
		/// </summary>
		private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			int sum = e.ProgressPercentage;
			_labelScanning.Content = string.Format("Collecting meta information for {0} of {1}  - please wait...", sum, _totalCount);
		}

		/// <summary>
		/// Runs on the worker thread over every item of the new tree, folders included. For each
		/// item it checks for cancellation, reports the count, and then either copies cached values
		/// from a matching old item or, for a new one, reads its tags and tries to make a
		/// thumbnail. One ProcessorManager serves the whole loop and is shut down after it, also
		/// when the loop breaks on cancel.
		/// </summary>
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			ProcessorManager pm = new ProcessorManager();
			pm.Startup();
			List<MusicItem> items = _root.AsList();
			int sum = 0;
			_totalCount = items.Count;
			foreach (MusicItem item in items)
			{
				if (_worker.CancellationPending == true)
				{
					e.Cancel = true;
					break;
				}
				sum++;
				_worker.ReportProgress(sum);
				// A file matches an old file with the same FileName, and a folder matches an old
				// folder with the same FolderName; the first match wins. The search is linear for
				// each item, so 1000 old and 1000 new items cost up to a million comparisons.
				MusicItem oldMusicItem = _oldItems.Where(oi => (oi.IsFile == true && oi.FileName == item.FileName) || (oi.IsFolder == true && item.IsFolder == true && oi.FolderName == item.FolderName)).FirstOrDefault();
				if (oldMusicItem != null)
				{
					// Cached values are copied instead of reading tags again.
					item.ImageFileName = oldMusicItem.ImageFileName;
					item.ThumbnailImageFileName = oldMusicItem.ThumbnailImageFileName;
					if (item.IsFile == true)
					{
						item.FileSize = oldMusicItem.FileSize;
						item.Genre = oldMusicItem.Genre;
						item.Title = oldMusicItem.Title;
						item.TrackNumber = oldMusicItem.TrackNumber;
						item.Artist = oldMusicItem.Artist;
						item.Album = oldMusicItem.Album;
						item.Date = oldMusicItem.Date;
					}
				}
				else
				{
					if (item.IsFile == true)
					{
						item.FillMetaInformation(pm);
					}
					item.MakeThumbnailImageIfPossible();
				}
			}
			pm.Shutdown();
		}

		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// A cancelled or failed scan is not saved, so the cache keeps the last whole scan with
			// the tags of the files this one did not reach. The view is reloaded from the cache
			// only while the scan popup is still shown.
			if (!e.Cancelled && e.Error == null)
			{
				SaveMusicXml();
			}
			if (GridPopup.Visibility == Visibility.Visible)
			{
				LoadMusicXml();
				// Fades the popup out over 0.4 s. When the fade ends, the popup is hidden and the
				// breadcrumb is rebuilt from the reloaded _root.
				DoubleAnimation doubleAnimation = new DoubleAnimation(1.0, 0, TimeSpan.FromSeconds(0.4));
				doubleAnimation.Completed += new EventHandler(HidePopupCompleted);
				doubleAnimation.Completed += new EventHandler(InitializeNavigation);
				GridPopup.BeginAnimation(OpacityProperty, doubleAnimation);
				HidePopupBackground();
			}
		}

		/// <summary>
		/// Deletes every file directly inside the cache folder. A file that cannot be deleted is
		/// skipped, and the rest are still tried.
		/// </summary>
		private void ClearMusicCache()
		{
			if (Directory.Exists(MusicItem.CacheFolder))
			{
				string[] files = Directory.GetFiles(MusicItem.CacheFolder);
				foreach (string file in files)
				{
					try
					{
						File.Delete(file);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Only files that exist are played: the current track is stopped, the new one is opened
		/// and played, and the progress timer starts. For a missing file, only the message box
		/// appears; the player is not touched.
		/// </summary>
		private void PlayMusic(MusicItem item)
		{
			if (item != null && item.IsFile == true)
			{
				if (File.Exists(item.FileName) == true)
				{
					_currentlyPlaying = item;
					_mediaPlayer.Stop();
					_mediaPlayer.Open(new Uri(item.FileName, UriKind.RelativeOrAbsolute));
					_mediaPlayer.Play();
					_playProgressTimer.Start();
				}
				else
				{
					Forms.MessageBox.Show("File not found: " + item.FileName);
				}
			}
		}

		/// <summary>
		/// Shows "0 / length" as soon as the file opens, before the first progress tick.
		/// </summary>
		private void MediaPlayer_MediaOpened(object sender, EventArgs e)
		{
			TextBlockPlayingInfo.Visibility = Visibility.Visible;
			TextBlockPlayingInfo.Text = string.Format("{0} / {1}", Utility.MillisecondsToDisplayString(0), Utility.MillisecondsToDisplayString(_mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds));
		}

		/// <summary>
		/// Every 500 ms rebuilds the artist, title and position text. Trimming removes the leading
		/// line break when the artist is empty. CanPause serves as the test that media is loaded.
		/// </summary>
		private void PlayProgressTimer_Tick(object sender, EventArgs e)
		{
			if (_mediaPlayer != null && _currentlyPlaying != null)
			{
				if (_mediaPlayer.CanPause == true)
				{
					if (TextBlockPlayingInfo.Visibility != Visibility.Visible)
					{
						TextBlockPlayingInfo.Visibility = Visibility.Visible;
					}
					string playingInfo = _currentlyPlaying.Artist + Environment.NewLine + _currentlyPlaying.Title + Environment.NewLine + Utility.MillisecondsToDisplayString(_mediaPlayer.Position.TotalMilliseconds);
					if (_mediaPlayer.NaturalDuration.HasTimeSpan)
					{
						playingInfo += " / " + Utility.MillisecondsToDisplayString(_mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds);
					}
					TextBlockPlayingInfo.Text = playingInfo.Trim();

					// Bar width is position over length times the background width: 90 s of a 180
					// s track on a 400-wide background gives 200.
					if (_mediaPlayer.NaturalDuration.HasTimeSpan)
					{
						double durationInMilliseconds = _mediaPlayer.Position.TotalMilliseconds;
						double progressPercentage = (durationInMilliseconds * 100) / _mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
						double totWidth = RectangleProgressBarBackground.ActualWidth;
						RectangleProgressBar.Width = (progressPercentage * totWidth) / 100;
					}
				}
			}
		}

		/// <summary>
		/// Moves to the next playlist entry while one exists. For example, with 3 entries and index
		/// 2, 3 &gt; 3 fails and the list is done. At the end of the list a shutdown countdown
		/// starts, or playback repeats from the start, or it stops. Every ending that does not
		/// repeat clears both flags. A single song played from the panel has index -1 and just
		/// hides the playing text.
		/// </summary>
		private void MediaPlayer_MediaEnded(object sender, EventArgs e)
		{
			_playProgressTimer.Stop();
			if (_playlistIndex >= 0 && _playlist != null && _playlist.Children.Count > _playlistIndex + 1)
			{
				_playlistIndex++;
				PlayMusic(_playlist.Children[_playlistIndex]);
			}
			else
			{
				TextBlockPlayingInfo.Visibility = Visibility.Hidden;
				if (_playlistIndex >= 0)
				{
					if (_shutdownWhenDone == true)
					{
						ShutdownInTwentyfiveSeconds();
					}
					else if (_repeatWhenDone == true)
					{
						// Repeat restarts at the first entry and keeps the flag for the next round.
						_playlistIndex = 0;
						PlayMusic(_playlist.Children[_playlistIndex]);
						return;
					}
				}
				_shutdownWhenDone = false;
				_repeatWhenDone = false;
			}
		}

		/// <summary>
		/// Builds a popup with a countdown label and a Cancel button, fades it in, and starts a
		/// one-second timer. The label is passed to the tick as its sender so the tick can update
		/// the text.
		/// </summary>
		private void ShutdownInTwentyfiveSeconds()
		{
			GridPopupContent.Children.Clear();

			GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
			GridPopup.VerticalAlignment = VerticalAlignment.Center;

			var stackPanelBase = new StackPanel();
			stackPanelBase.HorizontalAlignment = HorizontalAlignment.Center;
			stackPanelBase.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			stackPanelBase.Orientation = Orientation.Horizontal;

			Label labelDisplay = new Label();
			labelDisplay.Content = "Shutting down in 25 seconds...";
			labelDisplay.FontSize = 40;
			labelDisplay.Foreground = new SolidColorBrush(Colors.White);
			labelDisplay.Margin = new Thickness(2, 100, 2, 2);
			labelDisplay.HorizontalAlignment = HorizontalAlignment.Center;
			labelDisplay.VerticalAlignment = VerticalAlignment.Top;
			GridPopupContent.Children.Add(labelDisplay);
			var button = new Button();
			button.Style = FindResource("ButtonStyleNormal") as Style;
			button.Foreground = new SolidColorBrush(Colors.White);
			button.FontSize = 25;
			button.Content = "Cancel";
			button.Click += new RoutedEventHandler(ButtonShutdownCancel_Click);
			stackPanelBase.Children.Add(button);
			GridPopupContent.Children.Add(stackPanelBase);

			MakePopupVisibleButLowOpacity();

			DoubleAnimation doubleAnimation = new DoubleAnimation(0, 1.0, TimeSpan.FromSeconds(0.3));
			button.FocusWhenReady();
			GridPopup.BeginAnimation(OpacityProperty, doubleAnimation);
			ShowPopupBackground();

			// Starting from 25, each tick takes one off and shows it. The tick that finds zero
			// calls Utility.Shutdown, so the shutdown comes on the 26th tick, about 26 seconds
			// after the popup opens.
			_shutdownSeconds = 25;
			_shutDownTimer = new Forms.Timer();
			_shutDownTimer.Interval = 1000;
			_shutDownTimer.Tick += new EventHandler((object s, EventArgs ev) => { ShutDownTimer_Tick(labelDisplay, null); });
			_shutDownTimer.Start();
		}

		/// <summary>
		/// Stops the countdown and sets the finished action back to None, so the next playlist run
		/// does not start another shutdown. Then the popup fades out.
		/// </summary>
		private void ButtonShutdownCancel_Click(object sender, RoutedEventArgs e)
		{
			_shutDownTimer.Stop();
			ButtonPlaylistFinishedAction.Content = ActionNone;
			DoubleAnimation doubleAnimation = new DoubleAnimation(1.0, 0, TimeSpan.FromSeconds(0.4));
			doubleAnimation.Completed += new EventHandler(HidePopupCompleted);
			GridPopup.BeginAnimation(OpacityProperty, doubleAnimation);
			HidePopupBackground();
		}


		private void ShutDownTimer_Tick(Object sender, EventArgs e)
		{
			Label labelDisplay = sender as Label;
			if (_shutdownSeconds > 0)
			{
				_shutdownSeconds--;
				labelDisplay.Content = string.Format("Shutting down in {0} seconds...", _shutdownSeconds);
			}
			else
			{
				Utility.Shutdown();
			}

		}
		
		/// <summary>
		/// Setting the index to -1 stops a later MediaEnded from going on through the playlist.
		/// Stop also puts the position back at zero, so the next Play starts the selected tile's
		/// file rather than resuming.
		/// </summary>
		private void StopMusic()
		{
			if(_mediaPlayer != null)
			{
				_playProgressTimer.Stop();
				_mediaPlayer.Stop();
				_playlistIndex = -1;
				RectangleProgressBar.Width = 0;
			}
		}

		/// <summary>
		/// Resumes only from a position past zero; at zero it does nothing.
		/// </summary>
		public void ResumeMusic()
		{
			if (_mediaPlayer != null)
			{
				TimeSpan ts = _mediaPlayer.Position;
				if (ts.TotalMilliseconds > 0)
				{
					_mediaPlayer.Play();
					_playProgressTimer.Start();
				}
			}
		}
		
		/// <summary>
		/// Stopping the timer freezes the position text and the bar where they are.
		/// </summary>
		public void PauseMusic()
		{
			if (_mediaPlayer != null )
			{
				if(_mediaPlayer.CanPause == true)
				{
					_playProgressTimer.Stop();
					_mediaPlayer.Pause();
				}
			}
		}

		/// <summary>
		/// The Down handlers switch the image to its pressed style, and the matching Up handlers
		/// switch it back.
		/// </summary>
		private void ImageStop_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImageStop.Style = FindResource("ImageMusicStopDown") as Style;
			StopMusic();
		}

		private void ImagePause_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImagePause.Style = FindResource("ImageMusicPauseDown") as Style;
			PauseMusic();
		}

		/// <summary>
		/// Unlike the remote's Play, this needs HasAudio to resume and restarts the progress timer
		/// when it does.
		/// </summary>
		private void ImagePlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImagePlay.Style = FindResource("ImageMusicPlayDown") as Style;
			if (_mediaPlayer != null && _mediaPlayer.HasAudio == true)
			{
				TimeSpan ts = _mediaPlayer.Position;
				if (ts.TotalMilliseconds > 0)
				{
					_mediaPlayer.Play();
					_playProgressTimer.Start();
					return;
				}
			}
			PlayMusic(SelectedMusicItem);
		}

		/// <summary>
		/// Copies the selected tile's info text and adds file details for a file. The panel slides
		/// down from above the page, a top margin of minus the page height minus 50, to a margin of
		/// 50 with a bounce. _animating stays true until the bounce ends; then the queued key, if
		/// any, is replayed. Focus stays on Add to playlist when it already had focus, and
		/// otherwise goes to Close.
		/// </summary>
		private void ShowMusicInformation()
		{
			MusicItem musicItem = SelectedMusicItem;
			if (musicItem != null)
			{
				_animating = true;
				LabelMusicInformationTitle.Content = musicItem.Title;
				TextBlockMusicInformationDetails.Text = TextBlockMusicInfo.Text;
				if (musicItem.IsFile == true)
				{
					TextBlockMusicInformationDetails.Text += Environment.NewLine + Environment.NewLine;
					TextBlockMusicInformationDetails.Text += "Containing folder: " + musicItem.FolderName + Environment.NewLine;
					TextBlockMusicInformationDetails.Text += "File name: " + Path.GetFileName(musicItem.FileName) + Environment.NewLine;
					TextBlockMusicInformationDetails.Text += "File size: " + musicItem.FileSizeForDisplay + Environment.NewLine;
				}

				GridMusicInformation.Visibility = Visibility.Visible;

				Thickness startMargin = new Thickness(50.0, -(this.ActualHeight + 50), 50.0, this.ActualHeight);
				Thickness endMargin = new Thickness(50.0);
				AnimationHelper helper = new AnimationHelper();
				helper.AnimateThicknessBounce(GridMusicInformation, startMargin, endMargin, false, (object sen, EventArgs ev) => { _animating = false; FireLastKeyPressedWhileAnimating(); });

				if (ButtonAddToPlaylist.IsFocused == true)
				{
					ButtonAddToPlaylist.FocusWhenReady();
				}
				else
				{
					ButtonGridMusicInformationClose.FocusWhenReady();
				}
			}
		}

		/// <summary>
		/// While a popup is sliding in, the key is queued instead of being handled. After that, Up
		/// closes the information popup.
		/// </summary>
		private void MusicInformation_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)) == true)
			{
				return;
			}
			if (e.Key == Key.Up)
			{
				HideMusicInformation();
			}
		}

		/// <summary>
		/// Same queueing as for the information popup; Down closes the playlist.
		/// </summary>
		private void MusicPlaylist_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)) == true)
			{
				return;
			}
			if (e.Key == Key.Down)
			{
				HideMusicPlayList();
			}
		}

		/// <summary>
		/// Keeps only the latest key: Up and then Down pressed during one slide leave only Down
		/// queued. When no slide is running, any stale key is cleared.
		/// </summary>
		private bool IsAnimating(MediaCenterButton key)
		{
			if (_animating == true)
			{
				_lastKeyPressedWhileAnimating = key;
				return true;
			}
			if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
			{
				_lastKeyPressedWhileAnimating = MediaCenterButton.None;
			}
			return false;
		}

		/// <summary>
		/// Up on an open information popup and Down on an open playlist close them. Any other
		/// queued key goes through the normal button handler as a keyboard press. The key is then
		/// cleared, so a later animation does not replay it.
		/// </summary>
		private void FireLastKeyPressedWhileAnimating()
		{
			if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
			{
				if (GridMusicInformation.Visibility == Visibility.Visible && _lastKeyPressedWhileAnimating == MediaCenterButton.Up)
				{
					HideMusicInformation();
				}
				else if (GridMusicPlaylist.Visibility == Visibility.Visible && _lastKeyPressedWhileAnimating == MediaCenterButton.Down)
				{
					HideMusicPlayList();
				}
				else
				{
					var ea = new RemoteControlEventArgs(_lastKeyPressedWhileAnimating, RemoteControl.InputDevice.Key);
					RemoteOrKeyboard_ButtonPressed(null, ea);
				}
				_lastKeyPressedWhileAnimating = MediaCenterButton.None;
			}
		}

		/// <summary>
		/// Slides the panel back above the page over 0.3 s from wherever its margin is, hides it,
		/// and then runs postEvent if one is given.
		/// </summary>
		private void HideMusicInformation(EventHandler postEvent)
		{
			Thickness endMargin = new Thickness(50.0, -(this.ActualHeight + 50), 50.0, this.ActualHeight);
			var animation = new ThicknessAnimation(endMargin, TimeSpan.FromSeconds(0.3));
			animation.Completed += new EventHandler(HideMusicInformationCompleted);
			if (postEvent != null)
			{
				animation.Completed += postEvent;
			}
			GridMusicInformation.BeginAnimation(FrameworkElement.MarginProperty, animation);
		}

		/// <summary>
		/// Ignored while a slide-in runs, so a hide asked for during it is dropped unless it comes
		/// back through the queued key.
		/// </summary>
		private void HideMusicInformation()
		{
			if (_animating == false)
			{
				HideMusicInformation(null);
			}
		}

		private void HideMusicInformationCompleted(object sender, EventArgs e)
		{
			GridMusicInformation.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Selects the first entry if nothing is selected, then slides the playlist up from below
		/// the page, a top margin of one page height, to a margin of 50.
		/// </summary>
		private void ShowMusicPlayList()
		{
			if (ListBoxPlaylist.SelectedIndex < 0 && ListBoxPlaylist.Items.Count > 0)
			{
				ListBoxPlaylist.SelectedIndex = 0;
			}
			_animating = true;
			GridMusicPlaylist.Visibility = Visibility.Visible;
			Thickness startMargin = new Thickness(50.0, this.ActualHeight, 50.0, -(this.ActualHeight + 50));
			Thickness endMargin = new Thickness(50.0);
			AnimationHelper helper = new AnimationHelper();
			helper.AnimateThicknessBounce(GridMusicPlaylist, startMargin, endMargin, true, (object sen, EventArgs ev) => { _animating = false; FireLastKeyPressedWhileAnimating(); });

			ButtonPlaylistClose.FocusWhenReady();
		}

		/// <summary>
		/// Ignored while a slide-in runs, like HideMusicInformation.
		/// </summary>
		private void HideMusicPlayList()
		{
			if (_animating == false)
			{
				Thickness endMargin = new Thickness(50.0, this.ActualHeight, 50.0, -(this.ActualHeight + 50));
				var animation = new ThicknessAnimation(endMargin, TimeSpan.FromSeconds(0.3));
				animation.Completed += new EventHandler(HidePlayListCompleted);
				GridMusicPlaylist.BeginAnimation(FrameworkElement.MarginProperty, animation);
			}
		}

		private void HidePlayListCompleted(object sender, EventArgs e)
		{
			GridMusicPlaylist.Visibility = Visibility.Hidden;
		}

		private void ButtonGridMusicInformationClose_Click(object sender, RoutedEventArgs e)
		{
			HideMusicInformation();
		}

		#region Sorting

		/// <summary>
		/// The sort buttons build a tree that is not saved: a titled root with one group per
		/// distinct value, holding the same file items as the library tree.
		/// </summary>
		private MusicItem MakeMusicRoot(string title)
		{
			return new MusicItem() { Title = title };
		}

		/// <summary>
		/// An empty value goes into an "N/A" group. Groups are found by title with a linear search,
		/// each group takes the FolderName of its first item, and an item is added to a group only
		/// once. Each call also asks the information popup to close, which is ignored while it
		/// slides in.
		/// </summary>
		private void AddToOrMakeElement(MusicItem root, MusicItem item, string genre)
		{
			if (string.IsNullOrEmpty(genre) == true)
			{
				genre = "N/A";
			}
			MusicItem element = root.Children.Find(p => p.Title == genre);
			if (element == null)
			{
				element = new MusicItem() { Title = genre, FolderName = item.FolderName };
				root.Children.Add(element);
			}
			if (element.Children.Contains(item) == false)
			{
				element.Children.Add(item);
			}
			HideMusicInformation();
		}

		private void ButtonSortByAlbum_Click(object sender, RoutedEventArgs e)
		{
			// Ordering by album decides the order in which groups are created; the panel then
			// shows them by title. The new root goes onto the breadcrumb, so Back returns to the
			// folder shown before.
			var resultList = from i in _root.AsFileList() where i.IsFile orderby i.Album select i;
			MusicItem musicItem = MakeMusicRoot("by Album");

			foreach (var item in resultList)
			{
				AddToOrMakeElement(musicItem, item, item.Album);
			}
			AddElementsToMusicPanel(musicItem, true);
		}

		private void ButtonSortByArtist_Click(object sender, RoutedEventArgs e)
		{
			var resultList = from i in _root.AsFileList() where i.IsFile orderby i.Artist select i;
			MusicItem musicItem = MakeMusicRoot("by Artist");

			foreach (var item in resultList)
			{
				AddToOrMakeElement(musicItem, item, item.Artist);
			}
			AddElementsToMusicPanel(musicItem, true);
		}

		private void ButtonSortByGenre_Click(object sender, RoutedEventArgs e)
		{
			var resultList = from i in _root.AsFileList() where i.IsFile orderby i.Genre select i;
			MusicItem musicItem = MakeMusicRoot("by Genre");

			foreach (var item in resultList)
			{
				AddToOrMakeElement(musicItem, item, item.Genre);
			}
			AddElementsToMusicPanel(musicItem, true);
		}

		private void ButtonSortByTitle_Click(object sender, RoutedEventArgs e)
		{
			var resultList = from i in _root.AsFileList() where i.IsFile orderby i.Title select i;
			MusicItem musicItem = MakeMusicRoot("by Title");

			foreach (var item in resultList)
			{
				AddToOrMakeElement(musicItem, item, item.Title);
			}
			AddElementsToMusicPanel(musicItem, true);
		}

		private void ButtonSortByYear_Click(object sender, RoutedEventArgs e)
		{
			// Files without a date sort as year 0 and land in the "N/A" group.
			var resultList = from i in _root.AsFileList() where i.IsFile orderby (i.Date == null ? 0 : i.Date.Value.Year) select i;
			MusicItem musicItem = MakeMusicRoot("by Year");

			foreach (var item in resultList)
			{
				AddToOrMakeElement(musicItem, item, item.Date == null ? null : item.Date.Value.Year.ToString());
			}
			AddElementsToMusicPanel(musicItem, true);
		}

		#endregion

		private void ButtonPlaylistClose_Click(object sender, RoutedEventArgs e)
		{
			HideMusicPlayList();
		}

		/// <summary>
		/// A folder adds every file in its subtree; a file adds itself. Duplicates are allowed. The
		/// playlist and the list box are appended together so their indexes stay aligned.
		/// </summary>
		private void AddToPlaylist(MusicItem item)
		{
			if (item != null)
			{
				if (item.IsFolder == true)
				{
					List<MusicItem> items = item.AsFileList();
					foreach (MusicItem fileItem in items)
					{
						if (fileItem.IsFile == true)
						{
							_playlist.Children.Add(fileItem);
							AddPlaylistItem(fileItem);
						}
					}
				}
				else
				{
					_playlist.Children.Add(item);
					AddPlaylistItem(item);
				}
			}
		}

		/// <summary>
		/// The row's image has no source, so it only reserves 75 of width. Clicks on the image or
		/// the label select the row; the Tag holds the entry.
		/// </summary>
		private void AddPlaylistItem(MusicItem item)
		{
			ListBoxItem listBoxItem = new ListBoxItem();

			listBoxItem.Focusable = false;
			StackPanel sp = new StackPanel();
			sp.Orientation = Orientation.Horizontal;
			Image img = new Image();
			img.Width = 75;
			Label lbl = new Label();
			lbl.FontSize = 25;
			lbl.Foreground = new SolidColorBrush(Colors.White);

			listBoxItem.Tag = item;
			lbl.Content = item.Title;
			sp.Children.Add(img);
			sp.Children.Add(lbl);
			listBoxItem.Content = sp;
			ListBoxPlaylist.Items.Add(listBoxItem);
			lbl.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(label_MouseLeftButtonDown);
			img.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(image_MouseLeftButtonDown);
		}

		private void image_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// The image's parent is the row's StackPanel, and that panel's parent is the
			// ListBoxItem.
			ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
		}

		private void label_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
		}

		/// <summary>
		/// Adds the selection, closes the information popup and writes the playlist to disk.
		/// </summary>
		private void ButtonAddToPlaylist_Click(object sender, RoutedEventArgs e)
		{
			AddToPlaylist(SelectedMusicItem);
			HideMusicInformation();
			SavePlayList();
		}

		/// <summary>
		/// Any read or parse error is swallowed, and the playlist keeps its previous value.
		/// </summary>
		private void LoadPlayList()
		{
			string fileName = StateNavigator.BaseDirectory + "MusicPlaylist.xml";
			if (File.Exists(fileName) == true)
			{
				try
				{
					_playlist = DeserializeMusic(fileName);
					RefreshPlaylist();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Rebuilds every row from _playlist so that row i is Children[i]. The selection is lost,
		/// and callers set it again.
		/// </summary>
		private void RefreshPlaylist()
		{
			ListBoxPlaylist.Items.Clear();
			foreach (MusicItem item in _playlist.Children)
			{
				AddPlaylistItem(item);
			}
		}

		/// <summary>
		/// Write errors are swallowed, so the file can lag behind the playlist in memory.
		/// </summary>
		private void SavePlayList()
		{
			string fileName = StateNavigator.BaseDirectory + "MusicPlaylist.xml";
			if (_playlist != null)
			{
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(MusicItem));
					TextWriter tw = new StreamWriter(fileName);
					serializer.Serialize(tw, _playlist);
					tw.Close();
				}
				catch
				{
				}
			}
		}

		private void ListBoxPlaylist_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (_playlist != null && _playlist.Children.Count > 0)
			{
				// A double-click plays from the clicked entry, or from the first when none is selected.
				_playlistIndex = Math.Max(ListBoxPlaylist.SelectedIndex, 0);
				PlayMusic(_playlist.Children[_playlistIndex]);
			}
		}

		/// <summary>
		/// With no selection, index -1, Up selects the first entry.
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

		private void ButtonPlaylistDown_Click(object sender, RoutedEventArgs e)
		{
			// With no selection, -1 is below the last index, so Down selects the first entry.
			if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex < ListBoxPlaylist.Items.Count - 1)
			{
				ListBoxPlaylist.SelectedIndex += 1;
				ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
			}
		}

		/// <summary>
		/// Swaps the entry with the one above it, rebuilds the list, keeps the moved entry selected
		/// and saves. For example, moving index 3 swaps it with 2 and leaves 2 selected.
		/// </summary>
		private void ButtonPlaylistMoveUp_Click(object sender, RoutedEventArgs e)
		{
			if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 1)
			{
				int idx = ListBoxPlaylist.SelectedIndex;
				MusicItem playlistItem = _playlist.Children[idx];
				_playlist.Children[idx] = _playlist.Children[idx - 1];
				_playlist.Children[idx - 1] = playlistItem;
				idx--;
				RefreshPlaylist();
				ListBoxPlaylist.SelectedIndex = idx;
				ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
				SavePlayList();
			}
		}

		private void ButtonPlaylistMoveDown_Click(object sender, RoutedEventArgs e)
		{
			if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 0 && ListBoxPlaylist.SelectedIndex < ListBoxPlaylist.Items.Count - 1)
			{
				int idx = ListBoxPlaylist.SelectedIndex;
				MusicItem playlistItem = _playlist.Children[idx];
				_playlist.Children[idx] = _playlist.Children[idx + 1];
				_playlist.Children[idx + 1] = playlistItem;
				idx++;
				RefreshPlaylist();
				ListBoxPlaylist.SelectedIndex = idx;
				ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
				SavePlayList();
			}
		}

		/// <summary>
		/// Keeps the selection at the same index, or on the new last entry when the last one was
		/// removed. For example, removing index 4 of 5 selects index 3. Removing the only entry
		/// leaves nothing selected.
		/// </summary>
		private void ButtonPlaylistRemove_Click(object sender, RoutedEventArgs e)
		{
			if (ListBoxPlaylist.SelectedIndex >= 0)
			{
				int idx = ListBoxPlaylist.SelectedIndex;
				_playlist.Children.RemoveAt(idx);
				RefreshPlaylist();
				if (idx == ListBoxPlaylist.Items.Count)
				{
					idx--;
				}
				if (idx >= 0)
				{
					ListBoxPlaylist.SelectedIndex = idx;
				}
				ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
				SavePlayList();
			}
		}

		/// <summary>
		/// Reads the finished action from the button caption and plays from the first entry.
		/// </summary>
		private void ButtonPlaylistPlay_Click(object sender, RoutedEventArgs e)
		{
			if (_playlist != null && _playlist.Children.Count > 0)
			{
				_shutdownWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionShutdown;
				_repeatWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionRepeat;
				_playlistIndex = 0;
				PlayMusic(_playlist.Children[_playlistIndex]);
			}
		}

		private void ButtonPlaylistClear_Click(object sender, RoutedEventArgs e)
		{
			_playlist.Children.Clear();
			ListBoxPlaylist.Items.Clear();
			SavePlayList();
		}

		private void ButtonPlaylistShuffle_Click(object sender, RoutedEventArgs e)
		{
			if (_playlist != null && _playlist.Children.Count > 1)
			{
				// Each entry gets one random key from 0 to 999. Entries with equal keys keep their
				// order, since LINQ ordering is stable.
				Random rnd = new Random();
				_playlist.Children = (from item in _playlist.Children orderby rnd.Next(1000) select item).ToList();
				RefreshPlaylist();
				ListBoxPlaylist.SelectedIndex = 0;
				SavePlayList();
			}
		}

		/// <summary>
		/// Sorts by title ascending. If the list is already in that order, it sorts descending
		/// instead, so pressing twice reverses it. For example, A, B, C becomes C, B, A.
		/// </summary>
		private void ButtonPlaylistSort_Click(object sender, RoutedEventArgs e)
		{
			if (_playlist != null && _playlist.Children.Count > 1)
			{
				var list = (from item in _playlist.Children orderby item.Title select item).ToList();
				bool allright = true;
				for (int i = 0; i < list.Count; i++)
				{
					if (allright == true && list[i] != _playlist.Children[i])
					{
						allright = false;
					}
				}
				if (allright == true)
				{
					list = (from item in _playlist.Children orderby item.Title descending select item).ToList();
				}
				_playlist.Children = list;
				RefreshPlaylist();
				ListBoxPlaylist.SelectedIndex = 0;
				SavePlayList();
			}
		}

		/// <summary>
		/// Cycles None, Shutdown, Repeat and back to None; any other caption becomes None.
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
		
		private void ImagePause_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImagePause.Style = FindResource("ImageMusicPause") as Style;
		}

		private void ImageStop_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImageStop.Style = FindResource("ImageMusicStop") as Style;
		}

		private void ImagePlay_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ImagePlay.Style = FindResource("ImageMusicPlay") as Style;
		}

		/// <summary>
		/// The click's share of the bar width sets the position. For example, 100 of 400 in a
		/// four-minute track is 25 percent, which seeks to one minute. The bar moves to the click
		/// even when nothing is playing.
		/// </summary>
		private void RectangleProgressBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			double totWidth = RectangleProgressBarBackground.ActualWidth;
			double clickX = e.GetPosition(RectangleProgressBarBackground).X;
			RectangleProgressBar.Width = clickX;
			double progressPercentage = (clickX * 100) / totWidth;
			if (_mediaPlayer != null && _mediaPlayer.HasAudio == true )
			{
				if (_mediaPlayer.NaturalDuration.HasTimeSpan)
				{
					double durationInMilliseconds = (_mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds * progressPercentage) / 100;
					_mediaPlayer.Position = TimeSpan.FromMilliseconds(durationInMilliseconds);
				}
			}
		}

		private void ImageVolume_MouseEnter(object sender, MouseEventArgs e)
		{
			// Gets the volume image's top-left corner in GridMain coordinates; the slider shows
			// only while it is fully transparent.
			Point pos = ImageVolume.TransformToAncestor(GridMain).Transform(new Point(0, 0));
			if (GridVolumeSlider.Opacity == 0)
			{
				ShowVolumeSlider(pos);
			}
		}

		/// <summary>
		/// Shows only when the point lies inside the page. The slider sits 5 to the right of the
		/// image, raised by its own height, and fades to 0.8. A one-second timer then checks the
		/// mouse position.
		/// </summary>
		private void ShowVolumeSlider(Point position)
		{
			if (position.X > 0 && position.Y > 0 && position.X < this.ActualWidth && position.Y < this.ActualHeight)
			{
				SliderVolume.Value = _mediaPlayer.Volume * 100;
				double diffX = 5;
				GridVolumeSlider.Margin = new Thickness(position.X + diffX, position.Y - SliderVolume.Height, 0, 0);
				DoubleAnimation animation = new DoubleAnimation(0.0, 0.8, TimeSpan.FromSeconds(0.3));
				GridVolumeSlider.BeginAnimation(OpacityProperty, animation);
				_sliderTimer = new Forms.Timer();
				_sliderTimer.Tick += new EventHandler(SliderTimer_Tick);
				_sliderTimer.Interval = 1000;
				_sliderTimer.Start();
			}
		}

		/// <summary>
		/// Hides the slider once the pointer is outside both the slider and the volume image.
		/// </summary>
		private void SliderTimer_Tick(Object sender, EventArgs e)
		{
			Point position = Mouse.GetPosition(GridVolumeSlider);
			if (position.X > GridVolumeSlider.ActualWidth || position.Y > GridVolumeSlider.ActualHeight || position.X < 0 || position.Y < 0)
			{
				position = Mouse.GetPosition(ImageVolume);
				if (position.X > ImageVolume.ActualWidth || position.Y > ImageVolume.ActualHeight || position.X < 0 || position.Y < 0)
				{
					HideVolumeSlider();
				}
			}
		}

		/// <summary>
		/// Fades the slider out over 0.5 s, then stops and drops the timer.
		/// </summary>
		private void HideVolumeSlider()
		{
			DoubleAnimation animation = new DoubleAnimation(0.9, 0.0, TimeSpan.FromSeconds(0.5));
			GridVolumeSlider.BeginAnimation(OpacityProperty, animation);
			_sliderTimer.Stop();
			_sliderTimer = null;
		}

		/// <summary>
		/// Slider values 0 to 100 map to volume 0 to 1, so 50 gives the 0.5 set on load.
		/// </summary>
		private void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (_mediaPlayer != null)
			{
				_mediaPlayer.Volume = e.NewValue / 100;
			}
		}
	}
}
