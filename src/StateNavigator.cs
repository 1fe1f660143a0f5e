/*
 * Switches the main window between the application's pages and holds the settings, paths and skins
 * they share. Every public member is static and works on one private instance, which holds the
 * window given to Initialize, the lazily created pages, the loaded configuration and a history of
 * shown pages. Navigation methods set a page as the window's content, call that page's Start and
 * append to the history. Video and DVD requests go instead to an external player when one is
 * configured and installed, and then the window and history stay unchanged. Initialize must run
 * before any member that touches the window.
 */
namespace MultiMediaCenter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using MultiMediaCenter.RemoteControl;

    public class StateNavigator
    {
        public StateNavigator()
        {
        }

        private WindowMain _window;

        /// <summary>
        /// Most pages are created on first use and then reused, so they keep their state between
        /// visits; the DVD, screensaver and stream player pages are made afresh each time.
        /// </summary>
        private PageConfiguration _pageConfiguration;
        private PageMainMenu _pageMainMenu;
        private PageMovie _pageMovie;
        private PageDVDPlayer _pageDVDPlayer;
        private PageYouTube _pageYouTube;
        private PageMusic _pageMusic;

        private PagePhotos _pagePhotos;
        private PageVideoPlayer _pageVideoPlayer;
        private PageMovieMetaInformation _pageMovieMetaInformation;
        private Configuration _confuguration;
        private PageScreensaver _pageScreensaver;
        private PageKeyboard _pageKeyboard;
        private PageStreaming _pageStreaming;

        private string _baseDir;

        /// <summary>
        /// Directory of the entry assembly, computed once and always ending in a backslash so that
        /// names can be appended directly. For an executable in C:\Apps\Mmc the value is
        /// C:\Apps\Mmc\, and CacheDirectory becomes C:\Apps\Mmc\Cache\.
        /// </summary>
        public static string BaseDirectory
        {
            get
            {
                if (_instance._baseDir == null)
                {
                    Assembly assembly = Assembly.GetEntryAssembly();
                    _instance._baseDir = Path.GetDirectoryName(assembly.Location);
                    if (!_instance._baseDir.EndsWith("\\"))
                        _instance._baseDir = _instance._baseDir + "\\";
                }

                return _instance._baseDir;
            }
        }

        public static string CacheDirectory
        {
            get { return BaseDirectory + "Cache\\"; }
        }

        /// <summary>
        /// The static initializer creates the single instance before any static member runs, so
        /// _instance is never null; its fields stay empty until Initialize supplies the window.
        /// </summary>
        private static readonly StateNavigator _instance = new StateNavigator();

        /// <summary>
        /// Shows the main menu at once, which also creates the main menu page that ReInitializeMenu
        /// relies on.
        /// </summary>
        public static void Initialize(WindowMain window)
        {
            _instance._window = window;
            Navigate(MmcPage.MainMenu);
        }

        public static void Minimize()
        {
            _instance._window.WindowState = System.Windows.WindowState.Minimized;
        }
        public static void Close()
        {
            _instance._window.Close();
        }

        /// <summary>
        /// Unlike the two-argument overload, this one neither stops the main menu nor hands DVD
        /// playback to an external player; it goes straight to NavigateSelect.
        /// </summary>
        public static void Navigate(MmcPage page)
        {
            NavigateSelect(page);
        }

        public static void Navigate(MmcPage page, Page fromPage)
        {
            if (page == MmcPage.Dvd)
            {
                // The configured external player is launched only if it is installed. The built-in
                // DVD page opens only when the setting is unset, the player is not installed, or
                // the setting names none of the three players handled here. No history entry is
                // added when an external player starts.
                if (Configuration.Dvd.DvdPlayer != null && Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.PowerDvd && ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.PowerDvd))
                {
                    ExternalVideoPlayersUtility.StartDvdInPowerDvd();
                }
                else if (Configuration.Dvd.DvdPlayer != null && Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.WindowsMediaPlayer && ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.WindowsMediaPlayer))
                {
                    ExternalVideoPlayersUtility.StartDvdInWindowsMediaPlayer();
                }
                else if (Configuration.Dvd.DvdPlayer != null && Configuration.Dvd.DvdPlayer == ExternalVideoPlayer.ZoomPlayer && ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.ZoomPlayer))
                {
                    ExternalVideoPlayersUtility.StartDvdInZoomPlayer();
                }
                else
                {
                    // Stop is called on the main menu only when the request comes from that page,
                    // before another page replaces it as the window content.
                    if (fromPage == _instance._pageMainMenu)
                        _instance._pageMainMenu.Stop();
                    NavigateSelect(page);
                }
            }
            else
            {
                if (fromPage == _instance._pageMainMenu)
                    _instance._pageMainMenu.Stop();
                NavigateSelect(page);
            }
        }

        public static void NavigateToScreensaver(List<string> imageFilesNames)
        {
            // A null or empty list does nothing; otherwise a new screensaver page is made and
            // given the image file names.
            if (imageFilesNames != null && imageFilesNames.Count > 0)
            {
                _instance._pageScreensaver = new PageScreensaver();
                _instance._window.Content = _instance._pageScreensaver;
                _instance._pageScreensaver.Start(imageFilesNames);

                _instance._history.Add(MmcPage.Screensaver);
            }
        }

        public static void NavigateToVideoPlayer(string mediaFileName, string title, DelegateVideoEndedCallback videoCallback, EventHandler screenCaptureUpdater)
        {
            // Plays a single file from the start by passing a resume position of 0 to the full
            // overload.
            NavigateToVideoPlayer(mediaFileName, title, 0, videoCallback, screenCaptureUpdater);
        }

        public static void NavigateToMovieMetaInformation(MovieItem movieItem, DelegateMovieItemEdited movieItemEdited)
        {
            // A plain folder is replaced by a new, otherwise empty MovieItem whose Children are
            // only those direct children that are files or folder movies, so the page edits those
            // items; if the folder has none, nothing happens. Files, folder movies and folders
            // with null Children are passed on as they are.
            if (movieItem.IsFolder && !movieItem.IsFolderMovie && movieItem.Children != null)
            {
                List<MovieItem> files = new List<MovieItem>();
                foreach (MovieItem child in movieItem.Children)
                {
                    if (child.IsFile || child.IsFolderMovie)
                    {
                        files.Add(child);
                    }
                }
                if (files.Count == 0)
                    return;

                movieItem = new MovieItem();
                movieItem.Children = files;
            }

            if (_instance._pageMovieMetaInformation == null)
            {
                _instance._pageMovieMetaInformation = new PageMovieMetaInformation();
            }
            _instance._window.Content = _instance._pageMovieMetaInformation;
            _instance._pageMovieMetaInformation.Start(movieItem, movieItemEdited);

            _instance._history.Add(MmcPage.MovieMetaInformation);
        }

        public static void NavigateToVideoPlayer(string mediaFileName, string title, double resumePosition, DelegateVideoEndedCallback videoCallback, EventHandler screenCaptureUpdater)
        {
            // Music is paused in both branches. With an external player set and installed, the
            // file is handed to that player and the window and history stay as they are; otherwise
            // the shared video page gets the file and the capture handler and starts at
            // resumePosition with track number 0.
            PauseAudio();

            if (Configuration.Video.VideoPlayer != null && ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(Configuration.Video.VideoPlayer.Value))
            {
                ExternalVideoPlayersUtility.Start(Configuration.Video.VideoPlayer.Value, mediaFileName);
            }
            else
            {
                if (_instance._pageVideoPlayer == null)
                {
                    _instance._pageVideoPlayer = new PageVideoPlayer();
                }
                _instance._pageVideoPlayer.MediaFileName = mediaFileName;
                _instance._window.Content = _instance._pageVideoPlayer;
                _instance._pageVideoPlayer.SaveScreenCapHandler = screenCaptureUpdater;
                _instance._pageVideoPlayer.Start(title, resumePosition, 0, videoCallback);

                _instance._history.Add(MmcPage.VideoPlayer);
            }
        }

        internal static void NavigateToVideoPlayer(List<MovieItem> list, string title, double resumePosition, int resumeTrackNumber, DelegateVideoEndedCallback videoCallback, EventHandler screenCaptureUpdater)
        {
            // Works like the single-file overload but for a playlist. An external player gets a
            // playlist file that MakePlaylist builds from the items' file names, while the
            // built-in page gets the list itself and starts at resumeTrackNumber and
            // resumePosition.
            PauseAudio();

            if (Configuration.Video.VideoPlayer != null && ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(Configuration.Video.VideoPlayer.Value))
            {
                List<string> files = list.Select(movieItem => movieItem.FileName).ToList();
                var fileName = ExternalVideoPlayersUtility.MakePlaylist(title, files, Configuration.Video.VideoPlayer.Value);
                ExternalVideoPlayersUtility.Start(Configuration.Video.VideoPlayer.Value, fileName);
            }
            else
            {
                if (_instance._pageVideoPlayer == null)
                {
                    _instance._pageVideoPlayer = new PageVideoPlayer();
                }
                _instance._pageVideoPlayer.Playlist = list;
                _instance._window.Content = _instance._pageVideoPlayer;
                _instance._pageVideoPlayer.SaveScreenCapHandler = screenCaptureUpdater;
                _instance._pageVideoPlayer.Start(title, resumePosition, resumeTrackNumber, videoCallback);

                _instance._history.Add(MmcPage.VideoPlayer);
            }
        }

        internal static void NavigateToStreamPlayer(string url)
        {
            // A new stream page is made on every call, and music is paused before it starts.
            PauseAudio();

            var page = new PageStreamPlayer();
            _instance._window.Content = page;
            page.Start(url);

            _instance._history.Add(MmcPage.StreamPlayer);
        }

        public static void NavigateBack()
        {
            // History is never shortened: the second-to-last entry is shown again and appended.
            // From MainMenu, Movies, going back shows MainMenu and leaves MainMenu, Movies,
            // MainMenu, so a second back returns to Movies. Entries that NavigateSelect has no
            // case for, such as VideoPlayer, lead to the main menu, and fewer than two entries do
            // nothing.
            if (_instance._history.Count > 1)
            {
                MmcPage previousPage = _instance._history[_instance._history.Count - 2];
                NavigateSelect(previousPage);
            }
        }

        private static void NavigateSelect(MmcPage page)
        {
            // Any page value without its own case, including MainMenu, opens the main menu, yet
            // the value passed in is what goes into the history.
            switch (page)
            {
                case MmcPage.Configuration:
                    if (_instance._pageConfiguration == null)
                    {
                        _instance._pageConfiguration = new PageConfiguration();
                    }
                    _instance._window.Content = _instance._pageConfiguration;
                    _instance._pageConfiguration.Start();
                    break;

                case MmcPage.Photos:
                    if (_instance._pagePhotos == null)
                    {
                        _instance._pagePhotos = new PagePhotos();
                    }
                    _instance._window.Content = _instance._pagePhotos;
                    _instance._pagePhotos.Start();
                    break;

                case MmcPage.Movies:
                    if (_instance._pageMovie == null)
                    {
                        _instance._pageMovie = new PageMovie();
                    }
                    _instance._window.Content = _instance._pageMovie;
                    _instance._pageMovie.Start();
                    break;

                case MmcPage.Dvd:
                    // The DVD page is recreated on each visit rather than reused.
                    _instance._pageDVDPlayer = new PageDVDPlayer();
                    _instance._window.Content = _instance._pageDVDPlayer;
                    _instance._pageDVDPlayer.Start();
                    break;

                case MmcPage.YouTube:
                    if (_instance._pageYouTube == null)
                    {
                        _instance._pageYouTube = new PageYouTube();
                    }
                    _instance._window.Content = _instance._pageYouTube;
                    _instance._pageYouTube.Start();
                    break;

                case MmcPage.Music:
                    if (_instance._pageMusic == null)
                    {
                        _instance._pageMusic = new PageMusic();
                    }
                    _instance._window.Content = _instance._pageMusic;
                    _instance._pageMusic.Start();
                    break;

                case MmcPage.Keyboard:
                    if (_instance._pageKeyboard == null)
                    {
                        _instance._pageKeyboard = new PageKeyboard();
                    }
                    _instance._window.Content = _instance._pageKeyboard;
                    _instance._pageKeyboard.Start();
                    break;

                case MmcPage.Streaming:
                    if (_instance._pageStreaming == null)
                    {
                        _instance._pageStreaming = new PageStreaming();
                    }
                    _instance._window.Content = _instance._pageStreaming;
                    _instance._pageStreaming.Start();
                    break;

                default:
                    if (_instance._pageMainMenu == null)
                    {
                        _instance._pageMainMenu = new PageMainMenu();
                    }
                    _instance._window.Content = _instance._pageMainMenu;
                    _instance._pageMainMenu.Start();
                    break;
            }
            _instance._history.Add(page);
        }

        /// <summary>
        /// Gains one entry for each page shown in the window; NavigateBack reads it and nothing
        /// removes entries.
        /// </summary>
        private List<MmcPage> _history = new List<MmcPage>();

        public static void Exit()
        {
            _instance._window.Close();
        }

        public static void AddRemoteButtonPressedEvent(RemoteControlDevice.RemoteControlDeviceEventHandler handler)
        {
            // The window keeps only the latest handler, so each call replaces the one registered
            // before it.
            _instance._window.AddRemoteButtonPressedEvent(handler);
        }

        public static Configuration Configuration
        {
            get
            {
                // Loaded once through GetConfiguration on first access and shared by every page;
                // LoadSkin changes Skin on this same object.
                if (_instance._confuguration == null)
                {
                    _instance._confuguration = MultiMediaCenter.Configuration.GetConfiguration();
                }
                return _instance._confuguration;
            }
        }

        public static IEnumerable<MmcModule> GetActiveModules()
        {
            // Modules switched on in the configuration appear in the order Video, DVD, YouTube,
            // Photos, Music, Streaming, followed by Exit and Configuration, which are always
            // present. FindResource throws if a style key is missing from the resources.
            var modules = new List<MmcModule>();
            if (Configuration.Video.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuVideo"), Text = "Video" });

            if (Configuration.Dvd.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuDvd"), Text = "DVD" });

            if (Configuration.YouTube.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuYouTube"), Text = "YouTube" });

            if (Configuration.Photos.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuPhotos"), Text = "Photos" });

            if (Configuration.Music.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuMusic"), Text = "Music" });

            if (Configuration.Streaming.IsActive)
                modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuStreaming"), Text = "Streaming" });

            modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuExit"), Text = "Exit" });
            modules.Add(new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuConfiguration"), Text = "Configuration" });

            return modules;
        }

        public static IEnumerable<MmcModule> GetAllModules()
        {
            // Lists every module regardless of configuration; here Streaming comes last, after
            // Exit and Configuration.
            return new List<MmcModule>()
                {
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuVideo"), Text = "Video" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuDvd"), Text = "DVD" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuYouTube"), Text = "YouTube" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuPhotos"), Text = "Photos" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuMusic"), Text = "Music" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuExit"), Text = "Exit" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuConfiguration"), Text = "Configuration" },
                    new MmcModule() { ImageStyle = (Style)_instance._window.FindResource("ImageMainMenuStreaming"), Text = "Streaming" }
                };
        }

        public static void ReInitializeMenu()
        {
            // Relies on the main menu page already existing, which Initialize ensures.
            _instance._pageMainMenu.InitializeRadialPanelMenu();
        }

        public static List<string> GetSkinFiles()
        {
            var list = new List<string>();
            // Each skin lives in its own folder under Skins, with a XAML file named after that
            // folder: Skins\Dark yields Skins\Dark\Dark.xaml, built from the text after the last
            // backslash. Folders without that file are left out.
            foreach (string dir in Directory.GetDirectories(BaseDirectory + "Skins"))
            {
                string fileName = dir + dir.Substring(dir.LastIndexOf("\\")) + ".xaml";
                if (File.Exists(fileName))
                {
                    list.Add(fileName);
                }
            }
            return list;
        }

        public static void LoadSkin(string skin)
        {
            // An empty name, "random" in any letter case, or a path that does not exist picks one
            // skin at random and loads it by recursion. Configuration.Skin is then set to
            // "random", overwriting the path the recursive call stored, so the choice is random
            // again next time; if no skins are found, only the setting changes.
            if (string.IsNullOrEmpty(skin) || string.Compare(skin, "random", true) == 0 || !File.Exists(skin))
            {
                skin = "random";
                List<string> list = GetSkinFiles();
                if (list.Count > 0)
                {
                    Random rnd = new Random();
                    var index = rnd.Next(list.Count);
                    LoadSkin(list[index]);
                }
            }
            else
            {
                ResourceDictionary dict = new ResourceDictionary();
                dict.Source = new Uri(skin, UriKind.Absolute);
                // Clearing the merged dictionaries first leaves only one skin's resources active;
                // the skin path must be absolute because the Uri is made with UriKind.Absolute.
                App.Current.Resources.MergedDictionaries.Clear();
                App.Current.Resources.MergedDictionaries.Add(dict);
            }
            Configuration.Skin = skin;
        }

        static public void ResumeAudio()
        {
            // Does nothing if the music page has never been opened.
            if (_instance._pageMusic != null)
            {
                _instance._pageMusic.ResumeMusic();
            }
        }

        static public void PauseAudio()
        {
            // Does nothing if the music page has never been opened.
            if (_instance._pageMusic != null)
            {
                _instance._pageMusic.PauseMusic();
            }
        }
    }
}
