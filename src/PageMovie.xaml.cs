/*
 * Runs the video browsing page: it loads a cached tree of movie items or rescans for one, shows
 * one level of that tree at a time as poster tiles, and offers sorting, filtering, search, a saved
 * playlist and hand-off to the video player. A background worker rebuilds the tree, copies play
 * history over from the previous tree by first file name, then replaces _root and rewrites the
 * cache XML. StackPanelNavigation holds one button per level shown, each tagged with its
 * MovieItem, and serves as the back stack that GetActiveMovieList, GoBack and RefreshPanelMovies
 * read. Remote and key presses go to whichever overlay is visible, and presses made during slide
 * animations are replayed once the animation ends. VideoEnded receives the player's result and
 * records resume points, play counts and the playlist's finished action.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Serialization;
using MultiMediaCenter.RemoteControl;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using DoWorkEventArgs = System.ComponentModel.DoWorkEventArgs;
using RunWorkerCompletedEventArgs = System.ComponentModel.RunWorkerCompletedEventArgs;
using Timer = System.Windows.Forms.Timer;

namespace MultiMediaCenter
{
    /// <summary>
    /// Interaction logic for PageMovie.xaml
    /// </summary>
    public partial class PageMovie : Page
    {
        #region Fields

        /// <summary>
        /// The item last handed to the video player by PlayMovie. VideoEnded writes the resume
        /// point, last played time and play count onto it before saving the cache XML. While it is
        /// null, VideoEnded only resets the finished-action flags.
        /// </summary>
        private MovieItem _currentPlaying;

        /// <summary>
        /// True from the start of a slide-in of the information or playlist panel until its bounce
        /// animation completes. While it is set, IsAnimating swallows key presses, and
        /// HideMovieInformation() and HidePlayList() do nothing.
        /// </summary>
        private bool _animating;

        /// <summary>
        /// The scan worker created by RebuildXml, set back to null when it completes, so a non-null
        /// value means a rescan is in progress.
        /// </summary>
        private BackgroundWorker _worker;

        /// <summary>
        /// Root whose Children are the playlist entries. It has FolderName "." and no title, and it
        /// is passed whole to PlayMovie as a folder. Entries whose file is missing stay in it but
        /// get no list box row.
        /// </summary>
        private MovieItem _playlist;

        /// <summary>
        /// The whole library tree, loaded from the cache XML or built by the scan worker. It is
        /// null until one of those finishes, and GetActiveMovieList falls back to it.
        /// </summary>
        private MovieItem _root;

        /// <summary>
        /// One-second WinForms timer that drives the shutdown countdown. It raises Tick on the
        /// thread that created it, so its handler may update the popup label directly.
        /// </summary>
        private System.Windows.Forms.Timer _shutDownTimer;

        /// <summary>
        /// The handler currently attached to _shutDownTimer. It is kept so that a later countdown
        /// can detach it before attaching a handler bound to its own label.
        /// </summary>
        private EventHandler _shutDownTimerTick;

        /// <summary>
        /// Seconds left in the countdown that ShutDownTimerTick displays; it is set to 25 when a
        /// countdown starts.
        /// </summary>
        private int _shutdownSeconds;

        /// <summary>
        /// Set from the finished-action button when the whole playlist is played. VideoEnded
        /// returns true only while this flag is set and shutdown is not.
        /// </summary>
        private bool _repeatWhenDone;

        /// <summary>
        /// Set alongside _repeatWhenDone. When a playback ends at or past its total length,
        /// VideoEnded starts the shutdown countdown instead of repeating.
        /// </summary>
        private bool _shutdownWhenDone;

        /// <summary>
        /// Time the current playback began, stamped by PlayMovie. VideoEnded copies it into
        /// LastPlayed, so LastPlayed holds the start of watching rather than the end.
        /// </summary>
        private DateTime _lastPlayed;

        /// <summary>
        /// Only the most recent button pressed while _animating is kept, so earlier presses during
        /// the same animation are overwritten. FireLastKeyPressedWhileAnimating replays this one
        /// once the animation ends.
        /// </summary>
        private MediaCenterButton _lastKeyPressedWhileAnimating;

        /// <summary>
        /// Progress label inside the scan popup. worker_ProgressChanged writes into it, and it is
        /// set to null when the scan completes, after which progress reports are ignored.
        /// </summary>
        private Label _labelScanning;

        /// <summary>
        /// Items of the previous tree, captured by RebuildXml before the worker runs. worker_DoWork
        /// looks up each new item here by first file name to copy its history across.
        /// </summary>
        private List<MovieItem> oldItems;

        /// <summary>
        /// Idle timer that opens the screensaver. Start sets its interval from configuration, every
        /// remote or key press restarts it, and opening menus, the editor or playback stops it.
        /// </summary>
        private Timer _screensaverTimer;

        #endregion Fields


        /// <summary>
        /// The text on the finished-action button is the playlist's only record of the chosen
        /// action. ButtonPlaylistFinishedAction_Click cycles through these three strings and
        /// ButtonPlaylistPlay_Click compares against them, so the exact text matters.
        /// </summary>
        private const string ActionNone     = "Finished action: None";
        private const string ActionShutdown = "Finished action: Shutdown";
        private const string ActionRepeat   = "Finished action: Repeat";
        #region Constructors (1)

        /// <summary>
        /// Wires the page's events and creates its timers and an empty playlist. The library itself
        /// is loaded later, in PageMovie_Loaded, and the screensaver timer gets its interval only
        /// when Start is called.
        /// </summary>
        public PageMovie()
        {
            InitializeComponent();
            PanelMovies.SelectedIndexChanged += new RoutedEventHandler(PanelMovies_SelectedIndexChanged);
            MouseWheel += new MouseWheelEventHandler(PageMovie_MouseWheel);

            // The background's menu is built once here, so its item-specific play entries reflect
            // whatever was selected at construction. PanelMovies instead gets an empty menu that
            // is rebuilt each time it opens.
            ImageBackground.ContextMenu = MakeContextMenu();
            PanelMovies.ContextMenu = new ContextMenu();
            PanelMovies.ContextMenuOpening += new ContextMenuEventHandler(PanelMovies_ContextMenuOpening);
            // 1000 ms, so each tick of the shutdown countdown is one second.
            _shutDownTimer = new Timer();
            _shutDownTimer.Interval = 1000;
            // This empty playlist stays in use if LoadPlayList finds no file or fails to read it.
            _playlist = new MovieItem();
            _playlist.Children = new List<MovieItem>();
            _playlist.FolderName = ".";

            Loaded += new RoutedEventHandler(PageMovie_Loaded);

            _screensaverTimer = new Timer();
            _screensaverTimer.Tick += new EventHandler(ScreensaverTimer_Tick);
        }


        /// <summary>
        /// Fires after the configured idle time and starts the screensaver with the posters of the
        /// whole library, not just the level being viewed.
        /// </summary>
        private void ScreensaverTimer_Tick(object sender, EventArgs e)
        {
            StartScreenSaver(_root);
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Replaces the menu just before it opens, so that its play entries and the item they
        /// capture match the current selection.
        /// </summary>
        private void PanelMovies_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            PanelMovies.ContextMenu = MakeContextMenu();
        }

        /// <summary>
        /// Builds the page's context menu. When a file or folder movie is selected, the play
        /// entries capture that item, so they act on the selection made when the menu was built.
        /// The "Play in..." submenu gets one entry for each external player the utility reports as
        /// installed. The sort, filter and navigation entries act on the level being viewed at
        /// click time, and the meta info entries read the selection at click time as well.
        /// </summary>
        private ContextMenu MakeContextMenu()
        {
            ContextMenu cm = Utility.GetContextMenu();
            MenuItem mit;

            MovieItem mi = SelectedMovieItem;

            if (mi != null)
            {
                if (mi.IsFile || mi.IsFolderMovie)
                {
                    mit = Utility.MakeMenuItem("Play '" + mi.Title + "'");
                    // The closure holds mi rather than SelectedMovieItem, so it plays this item
                    // even if the selection moves before the click.
                    mit.Click += delegate
                                  {
                                      PlayMovie(mi, true);
                                  };
                    cm.Items.Add(mit);

                    mit = Utility.MakeMenuItem("Play '" + mi.Title + "' in...");

                    // Each player the utility reports as installed adds an entry that passes
                    // mi.FileName to that player.
                    if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.MediaPlayerClassic))
                    {
                        MenuItem mit2 = Utility.MakeMenuItem("Media Player Classic");
                        mit2.Click += delegate
                                          {
                                              ExternalVideoPlayersUtility.Start(ExternalVideoPlayer.MediaPlayerClassic, mi.FileName);
                                          };
                        mit.Items.Add(mit2);
                    }

                    if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.PowerDvd))
                    {
                        MenuItem mit2 = Utility.MakeMenuItem("PowerDVD");
                        mit2.Click += delegate
                                          {
                                              ExternalVideoPlayersUtility.Start(ExternalVideoPlayer.PowerDvd, mi.FileName);
                                          };

                        mit.Items.Add(mit2);
                    }
                    if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.VlcPlayer))
                    {
                        MenuItem mit2 = Utility.MakeMenuItem("VLC Player");
                        mit2.Click += delegate
                                          {
                                              ExternalVideoPlayersUtility.Start(ExternalVideoPlayer.VlcPlayer, mi.FileName);
                                          };

                        mit.Items.Add(mit2);
                    }

                    if (ExternalVideoPlayersUtility.IsExternalVideoPlayerInstalled(ExternalVideoPlayer.ZoomPlayer))
                    {
                        MenuItem mit2 = Utility.MakeMenuItem("Zoom Player");
                        mit2.Click += delegate
                                          {
                                              ExternalVideoPlayersUtility.Start(ExternalVideoPlayer.ZoomPlayer, mi.FileName);
                                          };

                        mit.Items.Add(mit2);
                    }

                    // The submenu is shown only if at least one player entry was added to it.
                    if (mit.Items.Count > 0)
                    {
                        cm.Items.Add(mit);
                    }
                }
            }

            // Each entry below builds a fresh titled root with MakeMovieRoot and hands it to a
            // Show method. That method fills the root from the level being viewed and pushes it as
            // a new navigation level.
            MenuItem miOrder = Utility.MakeMenuItem("Order/sort/filter by...");

            mit = Utility.MakeMenuItem("Show most played");
            mit.Click += delegate
            {
                ShowMostPlayed(MakeMovieRoot("Most Played"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Show newly added");
            mit.Click += delegate
            {
                ShowNewlyAdded(MakeMovieRoot("Newly added"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Show last played");
            mit.Click += delegate
            {
                ShowLastPlayed(MakeMovieRoot("Last played"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Show never played");
            mit.Click += delegate
            {
                ShowNeverPlayed(MakeMovieRoot("Never played"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by title");
            mit.Click += delegate
            {
                ShowOrderedByTitle(MakeMovieRoot("By title"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by genre");
            mit.Click += delegate
            {
                ShowOrderedByGenre(MakeMovieRoot("By genre"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by imdb rating");
            mit.Click += delegate
            {
                ShowOrderedByImdbRating(MakeMovieRoot("By imdb rating"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by year");
            mit.Click += delegate
            {
                ShowOrderedByYear(MakeMovieRoot("By year"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by genre");
            mit.Click += delegate
            {
                ShowOrderedByGenre(MakeMovieRoot("By genre"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by director");
            mit.Click += delegate
            {
                ShowOrderedByDirector(MakeMovieRoot("By director"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by actor");
            mit.Click += delegate
            {
                ShowOrderedByActor(MakeMovieRoot("By actor"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by actress");
            mit.Click += delegate
            {
                ShowOrderedByActress(MakeMovieRoot("By actress"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Order by file size");
            mit.Click += delegate
            {
                ShowOrderedByFileSize(MakeMovieRoot("By file size"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Show elements without MovId meta information");
            mit.Click += delegate
            {
                ShowNoMovId(MakeMovieRoot("No .MovId meta info"));
            };
            miOrder.Items.Add(mit);

            mit = Utility.MakeMenuItem("Show elements with MovId meta information");
            mit.Click += delegate
            {
                ShowMovId(MakeMovieRoot("Has .MovId meta info"));
            };
            miOrder.Items.Add(mit);

            cm.Items.Add(miOrder);

            Utility.ContextMenuAddSpacer(cm);

            mit = Utility.MakeMenuItem("Edit meta info");
            // Stops the idle timer before leaving the page. RefreshPanelMovies is passed to the
            // editor as its callback for redrawing the current level.
            mit.Click += delegate
                        {
                            _screensaverTimer.Stop();
                            StateNavigator.NavigateToMovieMetaInformation(SelectedMovieItem, RefreshPanelMovies);
                        };
            cm.Items.Add(mit);

            mit = Utility.MakeMenuItem("Edit meta info for all active elements");
            mit.Click += delegate
                        {
                            _screensaverTimer.Stop();
                            // Passes the node of the level being viewed rather than only the
                            // selected item.
                            StateNavigator.NavigateToMovieMetaInformation(GetActiveMovieList(), RefreshPanelMovies);
                        };
            cm.Items.Add(mit);

            Utility.ContextMenuAddSpacer(cm);

            mit = Utility.MakeMenuItem("Search...");
            mit.Click += delegate
                         {
                             Search();
                         };
            cm.Items.Add(mit);

            Utility.ContextMenuAddSpacer(cm);

            mit = Utility.MakeMenuItem("Scan for new videos");
            mit.Click += delegate
                        {
                            Scan();
                        };
            cm.Items.Add(mit);

            mit = Utility.MakeMenuItem("Start screensaver");
            mit.Click += delegate
            {
                StartScreenSaver(_root);
            };
            cm.Items.Add(mit);

            Utility.ContextMenuAddSpacer(cm);
            mit = Utility.MakeMenuItem("Open folder");
            mit.Click += delegate
                        {
                            OpenMovieItemFolder(SelectedMovieItem);
                        };
            cm.Items.Add(mit);
                    

            Utility.ContextMenuAddSpacer(cm);

            mit = Utility.MakeMenuItem("Main menu");
            mit.Click += delegate
                        {
                            _screensaverTimer.Stop();
                            StateNavigator.Navigate(MmcPage.MainMenu);
                        };
            cm.Items.Add(mit);

            mit = Utility.MakeMenuItem("Minimize");
            mit.Click += delegate
                        {
                            StateNavigator.Minimize();
                        };
            cm.Items.Add(mit);

            mit = Utility.MakeMenuItem("Exit");
            mit.Click += delegate
                        {
                            StateNavigator.Exit();
                        };
            cm.Items.Add(mit);

            return cm;
        }


        /// <summary>
        /// Collects the cached thumbnail path of every file under root, skipping items that have
        /// none, and hands that list to the screensaver. The idle timer is stopped first; Start and
        /// RemoteOrKeyboard_ButtonPressed start it again.
        /// </summary>
        private void StartScreenSaver(MovieItem root)
        {
            _screensaverTimer.Stop();

            List<string> list = root.AsFileList().Where(i => !string.IsNullOrEmpty(i.PosterFileNameTemp)).Select(i => i.PosterFileNameTemp).ToList();

            StateNavigator.NavigateToScreensaver(list);
        }


        /// <summary>
        /// A negative Delta (wheel turned toward the user) moves the selection left and a positive
        /// one moves it right; a Delta of zero does nothing.
        /// </summary>
        private void PageMovie_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
            {
                PanelMovies.MoveLeft(true);
            }
            else
           if (e.Delta > 0)
            {
                PanelMovies.MoveRight(true);
            }
        }

        /// <summary>
        /// A root with an empty child list, so the Show methods can add items to it directly or
        /// group them into it. Its title becomes the caption of the navigation button pushed for
        /// it.
        /// </summary>
        private MovieItem MakeMovieRoot(string title)
        {
            MovieItem root = new MovieItem();
            root.Children = new List<MovieItem>();
            root.Title = title;
            return root;
        }


        /// <summary>
        /// The node at the top of the navigation stack, read from the last button's Tag. After
        /// InitializeNavigation the stack holds the "Menu" button and the root button, so with two
        /// or more buttons this returns the last one; _root is used only when one or no button is
        /// present. Sorts, filters and search therefore start from the level being viewed.
        /// </summary>
        private MovieItem GetActiveMovieList()
        {
            if (StackPanelNavigation.Children.Count > 1)
            {
                return (MovieItem)((Button)StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1]).Tag;
            }
            
return _root;
        }

        /// <summary>
        /// Groups items by their Year text. The ordering is a string ordering, which matches
        /// numeric order for four-digit years (for example "1999" sorts before "2004"). Groups are
        /// created in that order, so the panel shows years ascending, and items with no year are
        /// left out.
        /// </summary>
        private void ShowOrderedByYear(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where !String.IsNullOrEmpty(i.Year)
                       orderby i.Year
                       select i;

            foreach (var movieItem in list)
            {
                AddToOrMakeElement(root, movieItem, movieItem.Year);
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// A flat list of every item in ascending title order, with no grouping.
        /// </summary>
        private void ShowOrderedByTitle(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()                       
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// Each item is added under every one of its genres, so one movie can appear in several
        /// groups. Only items with a non-empty Genre string are considered. Groups appear in the
        /// order their first member is met, which follows titles rather than genre names.
        /// </summary>
        private void ShowOrderedByGenre(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where !String.IsNullOrEmpty(i.Genre)
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                foreach (var genre in movieItem.Genres)
                {
                    AddToOrMakeElement(root, movieItem, genre);
                }
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// The same grouping as by genre, with one group per director. Because the source is
        /// ordered by title, a director's group sits where that director's alphabetically first
        /// movie falls.
        /// </summary>
        private void ShowOrderedByDirector(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.Directors.Count > 0
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                foreach (var genre in movieItem.Directors)
                {
                    AddToOrMakeElement(root, movieItem, genre);
                }
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// One group per actor; items with an empty Actors list are skipped. Group order follows
        /// the titles of the movies that first introduce each actor.
        /// </summary>
        private void ShowOrderedByActor(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.Actors.Count > 0
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                foreach (var actor in movieItem.Actors)
                {
                    AddToOrMakeElement(root, movieItem, actor);
                }
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// The same as by actor, but over the Actresses list.
        /// </summary>
        private void ShowOrderedByActress(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.Actresses.Count > 0
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                foreach (var actress in movieItem.Actresses)
                {
                    AddToOrMakeElement(root, movieItem, actress);
                }
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// A flat list of items whose GetRatingAsDouble is above zero, lowest rating first. Items
        /// with a rating of zero or less are dropped.
        /// </summary>
        private void ShowOrderedByImdbRating(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.GetRatingAsDouble() > 0
                       orderby i.GetRatingAsDouble()
                       select i;
            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// Finds the child of root whose title equals the group name, creating it on first use, and
        /// adds item to it unless it is already there. A new group takes the FolderName of the
        /// first item put in it. A name repeated in one item's list, such as a genre listed twice,
        /// therefore adds the item only once. Matching is by exact, case-sensitive title.
        /// </summary>
        private void AddToOrMakeElement(MovieItem root, MovieItem item, string genre)
        {
            MovieItem folder = root.Children.Find(p => p.Title == genre);
            if (folder == null)
            {
                folder = new MovieItem();
                folder.Title = genre;
                folder.Children = new List<MovieItem>();
                folder.FolderName = item.FolderName;
                root.Children.Add(folder);
            }
            if (!folder.Children.Contains(item))
            {
                folder.Children.Add(item);
            }

        }


        /// <summary>
        /// Buckets items by whole megabytes. Because the cutoff is 512, a 510 MB file falls in "100
        /// - 500 MB" and a 600 MB file in "500 MB - 1 GB". Items of size zero are skipped. Buckets
        /// are created as the ascending sizes reach them, so they appear smallest first.
        /// </summary>
        private void ShowOrderedByFileSize(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.FileSize > 0
                       orderby i.FileSize
                       select i;
            foreach (var movieItem in list)
            {
                // Integer division rounds down to whole megabytes. A 1.5 GB file is 1536 MB and
                // lands in "1 - 5 GB".
                long mb = movieItem.FileSize/1024/1024;
                if(mb < 50)
                {
                    AddToOrMakeElement(root, movieItem, "< 50 MB");
                }
                else if(mb < 100)
                {
                    AddToOrMakeElement(root, movieItem, "50 - 100 MB");
                }                
                else if (mb < 512)
                {
                    AddToOrMakeElement(root, movieItem, "100 - 500 MB");
                }
                else if (mb < 1024)
                {
                    AddToOrMakeElement(root, movieItem, "500 MB - 1 GB");
                }
                else if (mb < 1024 * 5)
                {
                    AddToOrMakeElement(root, movieItem, "1 - 5 GB");
                }
                else if (mb < 1024 * 10)
                {
                    AddToOrMakeElement(root, movieItem, "5 - 10 GB");
                }
                else
                {
                    AddToOrMakeElement(root, movieItem, "> 10 GB");
                }
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// Groups items by their play count as text, with items ascending by count, so groups such
        /// as "1", "2" and "7" appear in that order. Items never played are left out.
        /// </summary>
        private void ShowMostPlayed(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.PlayCount > 0
                       orderby i.PlayCount
                       select i;

            foreach (var movieItem in list)
            {
                AddToOrMakeElement(root, movieItem, movieItem.PlayCount.ToString());
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// A flat list of items found within the last 90 days, oldest first. FoundDate is set by
        /// the scan worker when it first sees a file.
        /// </summary>
        private void ShowNewlyAdded(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.FoundDate > DateTime.Now.AddDays(-90)
                       orderby i.FoundDate
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// Items that have a LastPlayed value, most recently played first.
        /// </summary>
        private void ShowLastPlayed(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.LastPlayed.HasValue
                       orderby i.LastPlayed.Value descending
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// Items with no LastPlayed value, ordered by title. The test is on LastPlayed, not on
        /// PlayCount.
        /// </summary>
        private void ShowNeverPlayed(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.LastPlayed.HasValue == false
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// Items whose GetMovIdFileName is null or empty, ordered by title. ShowMovId below selects
        /// exactly the complement.
        /// </summary>
        private void ShowNoMovId(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where string.IsNullOrEmpty(i.GetMovIdFileName())
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }

        private void ShowMovId(MovieItem root)
        {
            var list = from i in GetActiveMovieList().GetMovieItems()
                       where !string.IsNullOrEmpty(i.GetMovIdFileName())
                       orderby i.Title
                       select i;

            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            AddElementsToMoviesPanel(root, true);
        }


        /// <summary>
        /// Opens the item's FolderName in explorer.exe. The path is wrapped in quotes so a path
        /// with spaces stays one argument. A null item does nothing.
        /// </summary>
        void OpenMovieItemFolder(MovieItem movieItem)
        {
            if (movieItem != null)
            {
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo();
                p.StartInfo.FileName = "explorer.exe";
                p.StartInfo.Arguments = "\"" + movieItem.FolderName + "\"";
                p.Start();
            }
        }

        /// <summary>
        /// The MovieItem behind the selected tile, taken from the Grid's Tag that
        /// AddElementsToPanelMovies sets. It is null while nothing is selected.
        /// </summary>
        private MovieItem SelectedMovieItem
        {
            get
            {
                if (PanelMovies.SelectedIndex >= 0)
                {
                    return (MovieItem)((Grid)PanelMovies.Children[PanelMovies.SelectedIndex]).Tag;
                }
                return null;
            }
        }

        /// <summary>
        /// Updates the counter and the short information text. For index 2 of 12 tiles, the counter
        /// reads "3 of 12". The right-hand plot border is hidden whenever the plot text ends up
        /// empty, including when nothing is selected.
        /// </summary>
        void PanelMovies_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            if (PanelMovies.SelectedIndex >= 0)
            {
                LabelXOfY.Content = string.Format("{0} of {1}", PanelMovies.SelectedIndex + 1, PanelMovies.Children.Count);
                TextBlockMovieInfoLeft.Text = SelectedMovieItem.DisplayInformationShort;
                TextBlockMovieInfoRight.Text = SelectedMovieItem.Plot;
            }
            else
            {
                LabelXOfY.Content = "No elements";
                TextBlockMovieInfoLeft.Text = string.Empty;
                TextBlockMovieInfoRight.Text = string.Empty;
            }

            if (string.IsNullOrEmpty(TextBlockMovieInfoRight.Text))
            {
                BorderMovieInfoRight.Visibility = Visibility.Hidden;
            }
            else
            {
                BorderMovieInfoRight.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the information overlay for item: title, full display text, poster and one button
        /// per available action. A resume button appears only for a saved position above 1000 ms
        /// from within the last five days, the same test DoResume uses. Play always follows for
        /// files and folder movies, and "Show NFO" appears only when an NFO file name is known.
        /// Each button gets MovieInformation_KeyDown, so Up closes the overlay.
        /// </summary>
        private void InitializeMovieInformation(MovieItem item)
        {
            if (item == null) return;
            LabelMovieInformationTitle.Content = item.Title;

            Paragraph p = new Paragraph();
            p.Inlines.Add(item.DisplayInformation);
            FlowDocument doc = new FlowDocument(p);

            Reader.Document = doc;
            Reader.Foreground = new SolidColorBrush(Colors.White);
            Reader.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            Reader.Focusable = false;

            // Old buttons are cleared first because the same overlay is reused for every item
            // shown.
            StackPanelInformationFunctions.Children.Clear();
            ImageInfoPoster.Source = null;
            ImageInfoPoster.Focusable = false;
            if (!string.IsNullOrEmpty(item.PosterFileName))
            {
                ImageInfoPoster.Source = Utility.LoadImage(item.PosterFileName, BitmapScalingMode.HighQuality);
            }

            if (item.IsFile || item.IsFolderMovie)
            {
                if (item.IsFolderMovie || item.IsFile)
                {
                    if (item.ResumePosition != null && item.ResumePosition > 1000 && item.ResumeFromDate.Value.AddDays(5) >= DateTime.Now)
                    {
                        if (item.ResumePosition.HasValue)
                        {
                            Button button = Utility.GetMMCButton("Resume: " + Utility.MillisecondsToDisplayString(item.ResumePosition.Value));
                            button.KeyDown += new KeyEventHandler(MovieInformation_KeyDown);
                            button.Margin = new Thickness(0, 0, 10, 0);
                            button.Click += delegate
                                            {
                                                // useResume is true, so PlayMovie starts at
                                                // item.ResumePosition.
                                                PlayMovie(item, true, true);
                                                    // Play / resume automatically
                                            };

                            StackPanelInformationFunctions.Children.Add(button);
                        }
                    }

                    Button btnPlay = Utility.GetMMCButton("Play");
                    btnPlay.KeyDown += new KeyEventHandler(MovieInformation_KeyDown);
                    btnPlay.Margin = new Thickness(0, 0, 10, 0);
                    btnPlay.Click += delegate
                                     {
                                         PlayMovie(item, true); // Auto play
                                     };

                    StackPanelInformationFunctions.Children.Add(btnPlay);
                }

                if (!string.IsNullOrEmpty(item.NfoFileName))
                {
                    Button btnNfo = Utility.GetMMCButton("Show NFO");
                    btnNfo.KeyDown += new KeyEventHandler(MovieInformation_KeyDown);
                    btnNfo.Margin = new Thickness(0, 0, 10, 0);
                    btnNfo.Click += delegate
                                    {
                                        // The overlay slides away first.
                                        // HideMovieInformationCompletedNowNfo then opens the NFO
                                        // view for the selection once the slide has finished.
                                        HideMovieInformation(HideMovieInformationCompletedNowNfo);
                                    };

                    StackPanelInformationFunctions.Children.Add(btnNfo);
                }
            }
        }

        /// <summary>
        /// Up closes the overlay. A press that arrives while a slide is running is recorded by
        /// IsAnimating and replayed afterwards instead.
        /// </summary>
        void MovieInformation_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)))
                return;

            if (e.Key == Key.Up)
            {
                HideMovieInformation();
            }
        }

        #region playlist
        /// <summary>
        /// Adds a list box row with a thumbnail and title for item, tagged with the item. Items
        /// whose file does not exist get no row, which is why list box rows and _playlist indices
        /// can differ and PlaylistIndex is needed.
        /// </summary>
        private void AddPlaylistItem(MovieItem item)
        {
            if (File.Exists(item.FileName))
            {
            ListBoxItem lbi = new ListBoxItem();
            lbi.Focusable = false;
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            Image image = new Image();
            image.Width = 75.0;
            Label l = new Label();
            l.FontSize = 25.0;
            l.Foreground = new SolidColorBrush(Colors.White);
            // LoadImage fills item.PosterImage from its cache or from disk, falling back to a
            // default icon.
            LoadImage(item);
            image.Source = item.PosterImage;
            l.Content = item.Title;
            lbi.Tag = item;
            sp.Children.Add(image);
            sp.Children.Add(l);
            lbi.Content = sp;
            ListBoxPlaylist.Items.Add(lbi);

            l.MouseLeftButtonDown += new MouseButtonEventHandler(label_MouseLeftButtonDown);
            image.MouseLeftButtonDown += new MouseButtonEventHandler(image_MouseLeftButtonDown);
        }
        }

        /// <summary>
        /// The image's parent is the row's StackPanel, whose parent is the ListBoxItem, so this
        /// selects the clicked row.
        /// </summary>
        void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
        }

        void label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxPlaylist.SelectedItem = ((sender as FrameworkElement).Parent as FrameworkElement).Parent;
        }

        /// <summary>
        /// A folder contributes every file in its AsList result, in that order; anything else is
        /// added as it is. After each addition the overlay is closed and the playlist file is
        /// rewritten.
        /// </summary>
        private void AddToPlaylist(MovieItem item)
        {
            if (item.IsFolder)
            {
                foreach (var i in item.AsList())
                {
                    if (i.IsFile)
                    {
                        _playlist.Children.Add(i);
                        AddPlaylistItem(i);
                    }
                }
            }
            else
            {
                _playlist.Children.Add(item);
                AddPlaylistItem(item);
            }
            HideMovieInformation();
            SavePlayList();
        }

        #endregion

        /// <summary>
        /// Runs after the information overlay has slid out, and shows the NFO of whatever is
        /// selected at that moment.
        /// </summary>
        private void HideMovieInformationCompletedNowNfo(object sender, EventArgs e)
        {
            MovieItem item = SelectedMovieItem;
            if (item != null)
            {
                ShowNfo(item);
            }
        }

        /// <summary>
        /// Builds the "More" popup: a title label first, then a row of buttons. MoreShown relies on
        /// this order, reading the button row as the popup's second child and focusing its first
        /// button, Close.
        /// </summary>
        private void HideMovieInformationCompletedNowMore(object sender, EventArgs e)
        {
            MovieItem item = SelectedMovieItem;

            GridPopupContent.Children.Clear();
            GridPopup.Margin = new Thickness(50, 50, 50, 50);
            GridPopup.HorizontalAlignment = HorizontalAlignment.Stretch;
            GridPopup.VerticalAlignment = VerticalAlignment.Stretch;

            StackPanel sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Orientation = Orientation.Horizontal;

            Label l = new Label();
            l.Content = item.Title + " - More";
            l.FontSize = 40;
            l.Foreground = new SolidColorBrush(Colors.White);
            l.Margin = new Thickness(2, 100, 2, 2);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.VerticalAlignment = VerticalAlignment.Top;
            GridPopupContent.Children.Add(l);

            Button close = Utility.GetMMCButton("Close");
            close.Click += delegate
                           {
                               HidePopup();
                           };
            sp.Children.Add(close);

            Button scan = Utility.GetMMCButton("Scan");
            scan.Click += delegate
                          {
                              Scan();
                          };
            sp.Children.Add(scan);

            Button editMetaInfo = Utility.GetMMCButton("Edit meta info");
            editMetaInfo.Click += delegate
                                  {
                                      _screensaverTimer.Stop();
                                      StateNavigator.NavigateToMovieMetaInformation(SelectedMovieItem,
                                                                                    RefreshPanelMovies);
                                  };
            sp.Children.Add(editMetaInfo);

            Button search = Utility.GetMMCButton("Search");
            search.Click += delegate
                            {
                                Search();
                            };
            sp.Children.Add(search);

            Button order = Utility.GetMMCButton("Sort/filter");
            order.Click += delegate
                           {
                               ShowSortAndFilter();
                           };
            sp.Children.Add(order);

            Button openFolder = Utility.GetMMCButton("Open folder");
            if (item.IsFile)
            {
                openFolder.Content = "Open containing folder";
            }
            openFolder.Click += delegate
                          {
                              OpenMovieItemFolder(item);
                          };
            sp.Children.Add(openFolder);

            GridPopupContent.Children.Add(sp);

            MakePopupVisibleButLowOpacity();

            // MoreShown is attached to the fade-in, so focus moves only after the popup is fully
            // shown.
            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            da.Completed += MoreShown;
            GridPopup.BeginAnimation(OpacityProperty, da);

            ShowPopupBackground();
        }

        /// <summary>
        /// Index 1 is the button row added after the title label in
        /// HideMovieInformationCompletedNowMore; its first child is the Close button.
        /// </summary>
        private void MoreShown(object sender, EventArgs e)
        {
            StackPanel sp = GridPopupContent.Children[1] as StackPanel;
            Button b = sp.Children[0] as Button;
            b.FocusWhenReady();
        }

        /// <summary>
        /// Fades the current popup out and builds the sort and filter popup only after the fade
        /// ends.
        /// </summary>
        private void ShowSortAndFilter()
        {
            HidePopup(HidePopupcompletedNowShowSortAndFilter);
        }


        /// <summary>
        /// Fades the popup out over 0.4 s and dims the backdrop. HidePopupCompleted is attached
        /// before postEvent, so it hides and empties the popup first, and postEvent can then build
        /// and show new content. In the reverse order, the new content would be cleared and hidden
        /// straight away.
        /// </summary>
        private void HidePopup(EventHandler postEvent)
        {
            DoubleAnimation opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4));
            opacityAnimation.Completed += HidePopupCompleted;

            if (postEvent != null)
            {
                opacityAnimation.Completed += postEvent;
            }

            GridPopup.BeginAnimation(OpacityProperty, opacityAnimation);

            HidePopupBackground();
        }

        private void HidePopup()
        {
            HidePopup(null);
        }


        /// <summary>
        /// The popup is cleared so the next one starts empty, and the backdrop's opacity is set
        /// back to 0.5.
        /// </summary>
        private void HidePopupCompleted(object sender, EventArgs e)
        {
            GridPopup.Visibility = Visibility.Hidden;
            GridPopupBackground.Visibility = Visibility.Hidden;
            RectangleGridPopupBackground.Opacity = 0.5;
            GridPopupContent.Children.Clear();
        }

        /// <summary>
        /// Builds the sort and filter popup as three rows of buttons plus Close. The buttons call
        /// the same Show methods as the context menu and redraw the panel behind the popup; Close
        /// or Back closes the popup.
        /// </summary>
        private void HidePopupcompletedNowShowSortAndFilter(object sender, EventArgs e)
        {
            GridPopupContent.Children.Clear();
            GridPopup.Margin = new Thickness(50, 50, 50, 50);
            GridPopup.HorizontalAlignment = HorizontalAlignment.Stretch;
            GridPopup.VerticalAlignment = VerticalAlignment.Stretch;
            Label l = new Label();
            l.Content = "Sort and filter";
            l.FontSize = 40;
            l.Foreground = new SolidColorBrush(Colors.White);
            l.Margin = new Thickness(2, 100, 2, 2);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.VerticalAlignment = VerticalAlignment.Top;
            GridPopupContent.Children.Add(l);

            StackPanel panel = new StackPanel();
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.VerticalAlignment = VerticalAlignment.Center;
            panel.Orientation = Orientation.Vertical;

            StackPanel sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Orientation = Orientation.Horizontal;      

            Button button = Utility.GetMMCButton("Show most played");
            button.Click += delegate
                          {
                              ShowMostPlayed(MakeMovieRoot("Most Played"));
                          };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Show newly added");
            button.Click += delegate
                          {
                              ShowNewlyAdded(MakeMovieRoot("Newly added"));
                          };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Show last played");
            button.Click += delegate
                          {
                              ShowLastPlayed(MakeMovieRoot("Last played"));
                          };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Show never played");
            button.Click += delegate
                          {
                              ShowNeverPlayed(MakeMovieRoot("Never played"));
                          };
            sp.Children.Add(button);
            panel.Children.Add(sp);

            sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Orientation = Orientation.Horizontal;
            button = Utility.GetMMCButton("Order by title");
            button.Click += delegate
            {
                ShowOrderedByTitle(MakeMovieRoot("By title"));
            };
            sp.Children.Add(button);
            button = Utility.GetMMCButton("Order by genre");
            button.Click += delegate
            {
                ShowOrderedByGenre(MakeMovieRoot("By genre"));
            };
            sp.Children.Add(button);
            button = Utility.GetMMCButton("Order by imdb rating");
            button.Click += delegate
            {
                ShowOrderedByImdbRating(MakeMovieRoot("By imdb rating"));
            };
            sp.Children.Add(button);
            button = Utility.GetMMCButton("Order by year");
            button.Click += delegate
            {
                ShowOrderedByYear(MakeMovieRoot("By year"));
            };
            sp.Children.Add(button);
            button = Utility.GetMMCButton("Order by genre");
            button.Click += delegate
            {
                ShowOrderedByGenre(MakeMovieRoot("By genre"));
            };
            sp.Children.Add(button);
            button = Utility.GetMMCButton("Order by director");
            button.Click += delegate
            {
                ShowOrderedByDirector(MakeMovieRoot("By director"));
            };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Order by actor");
            button.Click += delegate
            {
                ShowOrderedByActor(MakeMovieRoot("By actor"));
            };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Order by actress");
            button.Click += delegate
            {
                ShowOrderedByActress(MakeMovieRoot("By actress"));
            };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Order by file size");
            button.Click += delegate
            {
                ShowOrderedByFileSize(MakeMovieRoot("By file size"));
            };
            sp.Children.Add(button);

            panel.Children.Add(sp);

            sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Orientation = Orientation.Horizontal;

            button = Utility.GetMMCButton("Show elements without MovId meta information");
            button.Click += delegate
            {
                ShowNoMovId(MakeMovieRoot("No .MovId meta info"));
            };
            sp.Children.Add(button);

            button = Utility.GetMMCButton("Show elements with MovId meta information");
            button.Click += delegate
            {
                ShowMovId(MakeMovieRoot("Has .MovId meta info"));
            };
            sp.Children.Add(button);
            panel.Children.Add(sp);

            Button close = Utility.GetMMCButton("Close");
            close.Click += delegate
                           {
                               HidePopup();
                           };
            panel.Children.Add(close);

            GridPopupContent.Children.Add(panel);

            // Opacity is set to 0 before the fade, so the popup does not appear at full opacity
            // for a moment.
            MakePopupVisibleButLowOpacity();

            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            GridPopup.BeginAnimation(OpacityProperty, da);

            ShowPopupBackground();

            // Focus goes to Close right away rather than after the fade.
            close.FocusWhenReady();
        }

        /// <summary>
        /// Prepares any popup for its fade-in: the popup becomes visible at opacity 0 and the
        /// backdrop becomes visible at 0.5. ShowPopupBackground then animates the backdrop from 0
        /// to 0.5.
        /// </summary>
        private void MakePopupVisibleButLowOpacity()
        {
            GridPopup.Opacity = 0;
            GridPopup.Visibility = Visibility.Visible;
            GridPopupBackground.Visibility = Visibility.Visible;
            RectangleGridPopupBackground.Opacity = 0.5;
        }

        /// <summary>
        /// Starts a rescan on a new BackgroundWorker. The current tree's items are copied into
        /// oldItems first, because worker_DoWork replaces _root at its end and needs the old
        /// entries to carry play history across. With no tree yet, the list is empty and every file
        /// counts as new.
        /// </summary>
        public void RebuildXml()
        {
            oldItems = new List<MovieItem>();

            if (_root != null)
            {
                oldItems = _root.GetMovieItems();
            }
            else
            {
                oldItems = new List<MovieItem>();
            }

            _worker = new BackgroundWorker();
            _worker.DoWork += worker_DoWork;
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;

            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;

            _worker.ProgressChanged += worker_ProgressChanged;

            // The worker is created on the UI thread, so ProgressChanged and RunWorkerCompleted
            // are raised back on that thread and may touch controls.
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Shows the text passed as UserState in each ReportProgress call. Reports are skipped once
        /// the scan label has been released.
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (_labelScanning != null)
            _labelScanning.Content = e.UserState.ToString();
        }



        /// <summary>
        /// Runs off the UI thread. Builds a new tree from the movie file list, then visits every
        /// node. File and folder-movie nodes that match an old item by first file name inherit its
        /// found date, play statistics, poster paths and resume data. Unmatched nodes get FoundDate
        /// set to now, and a thumbnail is made when a poster exists without its cached thumbnail. A
        /// cancellation request stops the visit early, but the tree is still published.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            _worker.ReportProgress(0, "Cleaning cache - please wait...");
            _worker.ReportProgress(0, "Scanning for new files - please wait...");
            // The new tree is filled in here and handed to _root only when done, so the UI thread
            // never reads a half-processed tree.
            MovieItem root = MovieItem.BuildTreeAndAddInfo(MovieItem.GetMovieFileList(), "Video");
            _worker.ReportProgress(0, "Creating thumbnails - please wait...");

            MovieItem old;
            foreach (var item in root.AsList())
            {
                if (_worker != null && _worker.CancellationPending)
                {
                    break;
                }
                if (item.IsFile || item.IsFolderMovie)
                {                
                    // The match is by GetFirstFileName, so a moved or renamed file counts as new
                    // and starts with no history.
                    old = oldItems.Find(p => p.GetFirstFileName() == item.GetFirstFileName());
                    if (old != null)
                    {
                        item.FoundDate = old.FoundDate;
                        item.LastPlayed = old.LastPlayed;
                        item.PlayCount = old.PlayCount;

                        item.PosterFileName = old.PosterFileName;
                        item.PosterFileNameTemp = old.PosterFileNameTemp;
                        item.ResumeFromDate = old.ResumeFromDate;
                        item.ResumePosition = old.ResumePosition;
                        item.ResumeTrackNumber = old.ResumeTrackNumber;
                    }
                    else
                    {
                        item.FoundDate = DateTime.Now;

                        if(!string.IsNullOrEmpty(item.PosterFileName) && !File.Exists(item.PosterFileNameTemp))
                        {
                            item.MakeThumbnailImageIfPossible();
                        }
                    }                    
                }
            }
            _root = root;
        }

        /// <summary>
        /// Runs back on the UI thread. Fades out the scan popup if it is shown, saves the new tree
        /// to the cache XML, releases the worker and label, and rebuilds navigation from the new
        /// _root. When the popup was visible, InitializeNavigation is also attached to the fade's
        /// end, so navigation is built once now and again after 0.4 s.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (GridPopup.Visibility == Visibility.Visible)
            {
                DoubleAnimation opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4));
                opacityAnimation.Completed += HidePopupCompleted;
                opacityAnimation.Completed += InitializeNavigation;
                GridPopup.BeginAnimation(OpacityProperty, opacityAnimation);

                HidePopupBackground();
            }
            SaveMovieXml();
            _worker = null;
            _labelScanning = null;
            InitializeNavigation();            
        }


        /// <summary>
        /// Fills item.PosterImage once; an item that already has an image is left alone. It tries
        /// the cached thumbnail, then the full poster, then a default folder or file icon from the
        /// page's styles. A thumbnail that fails to load has its path cleared, and an item still
        /// without a thumbnail path gets one saved. Exceptions are swallowed, so a bad image does
        /// not stop a panel from being drawn.
        /// </summary>
        void LoadImage(MovieItem item)
        {
            try
            {
                ImageSource image = item.PosterImage;
                if (image == null)
                {
                    if (!string.IsNullOrEmpty(item.PosterFileNameTemp) && File.Exists(item.PosterFileNameTemp))
                    {
                        image = Utility.LoadImage(item.PosterFileNameTemp, BitmapScalingMode.LowQuality);
                        if (image == null)
                        {
                            // Clearing the path makes the step below save a fresh thumbnail.
                            item.PosterFileNameTemp = null;
                        }
                    }

                    if (image == null && !string.IsNullOrEmpty(item.PosterFileName))
                    {
                        image = Utility.LoadImage(item.PosterFileName, BitmapScalingMode.LowQuality);
                    }

                    if (image == null)
                    {
                        if (item.IsFolder)
                        {
                            // The default icon is the Source that the style sets on a throwaway
                            // Image.
                            Image i = new Image {Style = (Style) FindResource("ImageVideoFolder")};
                            image = i.Source;
                        }
                        else
                        {
                            Image i = new Image {Style = (Style) FindResource("ImageVideoFile")};
                            image = i.Source;
                        }
                    }

                    item.PosterImage = image;
                    if (string.IsNullOrEmpty(item.PosterFileNameTemp))
                    {
                        item.SavePosterImageThumbnail();
                    }
                }
            }
            catch(Exception)
            {}
        }

        /// <summary>
        /// Called when the page becomes active. The idle timeout is converted from minutes to
        /// milliseconds, so 5 minutes gives 300000 ms. Overlays are hidden so the page opens on the
        /// tile view, and the remote handler is registered before the screensaver timer starts.
        /// </summary>
        public void Start()
        {
            _screensaverTimer.Interval = (1000 * 60) * StateNavigator.Configuration.ScreensaverWaitMinutes;

            GridMovieInformation.Visibility = Visibility.Hidden;
            GridPlaylist.Visibility = Visibility.Hidden;
            GridNfo.Visibility = Visibility.Hidden;
            StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);

            _screensaverTimer.Start();
        }

        /// <summary>
        /// Only halts the idle timer.
        /// </summary>
        public void Stop()
        {
            _screensaverTimer.Stop();
        }



        /// <summary>
        /// Runs only on the first load, while _root is null. With AutoScan, the cache is read first
        /// so the scan's oldItems carries the saved history, and a scan always follows. Without
        /// AutoScan, a missing cache forces a scan and an existing cache is loaded. The information
        /// area is then sized from the page width: 1920 px gives 768 px text blocks, 128 px labels
        /// and 326.4 px heights.
        /// </summary>
        void PageMovie_Loaded(object sender, RoutedEventArgs e)
        {
            if (_root == null)
            {
                if (StateNavigator.Configuration.Video.AutoScan)
                {
                    if (File.Exists(MovieItem.CacheXmlFile))
                    {
                        _root = DeserializeMovies(MovieItem.CacheXmlFile);
                    }
                    Scan();
                }
                else if (!File.Exists(MovieItem.CacheXmlFile))
                {
                    Scan();
                }
                else
                {
                    LoadMovieXml();
                }
                LoadPlayList();
            }

            TextBlockMovieInfoLeft.Width = ActualWidth*0.4;
            TextBlockMovieInfoRight.Width = TextBlockMovieInfoLeft.Width;
            TextBlockMovieInfoRight.TextWrapping = TextWrapping.Wrap;
            TextBlockMovieInfoRight.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            LabelMovieInfoLeft.Width = ActualWidth*0.2/3;
            LabelMovieInfoMiddle.Width = ActualWidth*0.2/3;
            LabelMovieInfoRight.Width = ActualWidth*0.2/3;

            TextBlockMovieInfoLeft.Height = ActualWidth*0.17;
            TextBlockMovieInfoRight.Height = TextBlockMovieInfoLeft.Height;
        }

        /// <summary>
        /// Reads a MovieItem tree from an XML file. Exceptions from a missing or malformed file
        /// reach the caller, and LoadPlayList and LoadMovieXml each catch them.
        /// </summary>
        public static MovieItem DeserializeMovies(string fileName)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(MovieItem));
            using (TextReader textReader = new StreamReader(fileName))
            {
                return (MovieItem)xmlSerializer.Deserialize(textReader);
            }
        }

        /// <summary>
        /// Loads the saved playlist and rebuilds the list box. A read failure leaves the existing
        /// playlist in place.
        /// </summary>
        private void LoadPlayList()
        {
            string playlistFileName = StateNavigator.BaseDirectory + "VideoPlaylist.xml";
            if (File.Exists(playlistFileName))
            {
                try
                {
                    _playlist = DeserializeMovies(playlistFileName);
                    RefreshPlaylist();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Rewrites VideoPlaylist.xml after every change; write errors are ignored.
        /// </summary>
        private void SavePlayList()
        {
            string playlistFileName = StateNavigator.BaseDirectory + "VideoPlaylist.xml";

            if (_playlist != null)
            {
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(MovieItem));
                    TextWriter textWriter = new StreamWriter(playlistFileName);
                    xmlSerializer.Serialize(textWriter, _playlist);
                    textWriter.Close();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Resets the navigation stack to the "Menu" button and the library root button, then shows
        /// the root's children. The first call renders the empty "Menu" node only to push its
        /// button, which NavigationButton_Click treats as the way back to the main menu.
        /// </summary>
        private void InitializeNavigation()
        {
            StackPanelNavigation.Children.Clear();
            AddElementsToMoviesPanel(new MovieItem { Title = "Menu", Children = new List<MovieItem>() }, true);
            AddElementsToMoviesPanel(_root, true);
        }

        private void AddElementsToMoviesPanel(MovieItem movieItem, bool addToNavigation)
        {
            AddElementsToPanelMovies(movieItem, addToNavigation, null);
        }

        /// <summary>
        /// Deletes each file in the VideoCache folder, skipping any file that cannot be deleted.
        /// </summary>
        private void ClearMovieCache()
        {
            string cacheFolder = StateNavigator.BaseDirectory + "VideoCache";

            if (Directory.Exists(cacheFolder))
            {
                foreach (var file in Directory.GetFiles(cacheFolder))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {}
                }
            }
        }

        /// <summary>
        /// Uses the cache when it exists and can be parsed; otherwise falls back to a full rescan.
        /// </summary>
        private void LoadMovieXml()
        {
            if (File.Exists(MovieItem.CacheXmlFile))
            {
                try
                {
                    _root = DeserializeMovies(MovieItem.CacheXmlFile);
                    InitializeNavigation();
                }
                catch
                {
                    RebuildXml();
                }
            }
            else
            {
                RebuildXml();
            }
        }

        /// <summary>
        /// Writes _root to the cache file. Unlike the playlist save, errors here are not caught.
        /// </summary>
        private void SaveMovieXml()
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof (MovieItem));
            TextWriter textWriter = new StreamWriter(MovieItem.CacheXmlFile);
            xmlSerializer.Serialize(textWriter, _root);
            textWriter.Close();
        }



        /// <summary>
        /// Replaces the tiles with one per child of movieItem: a rounded background, the poster and
        /// title stacked, and a border. Each Grid is tagged with its child so SelectedMovieItem can
        /// find it. When lastMovieItem is given, the tile holding it is selected by reference;
        /// otherwise the panel's default selection applies. With addToNavigation, a button for
        /// movieItem is pushed onto the navigation stack.
        /// </summary>
        private void AddElementsToPanelMovies(MovieItem movieItem, bool addToNavigation, MovieItem lastMovieItem)
        {
            PanelMovies.Children.Clear();

            foreach (MovieItem item in movieItem.Children)
            {
                Grid g = new Grid();

                Rectangle r = new Rectangle();
                r.Margin = new Thickness(2, 2, 2, 2);
                r.RadiusX = 10;
                r.RadiusY = 10;
                r.Fill = (SolidColorBrush)FindResource("SolidBrushPopupBackground");
                g.Children.Add(r);

                StackPanel sp = new StackPanel();
                sp.Margin = new Thickness(5, 5, 5, 5);
                sp.Orientation = Orientation.Vertical;

                Image image = new Image();
                image.Margin = new Thickness(2, 2, 2, 2);
                image.HorizontalAlignment = HorizontalAlignment.Stretch;
                image.VerticalAlignment = VerticalAlignment.Stretch;
                LoadImage(item);
                image.Source = item.PosterImage;
                image.Tag = item;
                sp.Children.Add(image);

                Label label = new Label();
                label.Foreground = new SolidColorBrush(Colors.Black);
                label.Content = item.Title;
                label.FontSize = 14;
                label.Foreground = new SolidColorBrush(Colors.White);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(2, 2, 2, 2);
                label.VerticalAlignment = VerticalAlignment.Bottom;
                sp.Children.Add(label);
                
                g.Children.Add(sp);

                g.Tag = item;

                Border border = new Border();
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(250, 250, 250));
                border.BorderThickness = new Thickness(2);
                border.CornerRadius = new CornerRadius(10);
                g.Children.Add(border);
                g.MouseLeftButtonDown += new MouseButtonEventHandler(grid_MouseLeftButtonDown);
                // The title is scaled to the poster's width, then shrunk if it is too tall. For a
                // 200-wide poster and a 100-wide label at 14 pt, the font becomes 28. If the
                // poster is 150 high and the label is then 50 high, 150/50 = 3 is under 5, so the
                // font is divided by 5/3 to give 16.8. This keeps the label near a fifth of the
                // poster's height. Posters 40 or less high skip the height step.
                if(image.Source != null)
                {
                    Size size = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
                    label.Measure(size);
                    label.Arrange(new Rect(label.DesiredSize));
                    double ratio = image.Source.Width / label.ActualWidth;

                    label.FontSize *= ratio;

                    label.Measure(size);
                    label.Arrange(new Rect(label.DesiredSize));
                    if (image.Source.Height > 40 && image.Source.Height / label.ActualHeight < 5)
                    {
                        ratio = 5 / (image.Source.Height / label.ActualHeight);
                        label.FontSize /= ratio;
                    }
                }
                PanelMovies.Children.Add(g);
            }

            // If lastMovieItem is not among the children, the loop below leaves the selection
            // untouched.
            if (lastMovieItem == null)
            {
                PanelMovies.InitializeSelectedItem();
            }
            else
            {
                int n=0;
                foreach (var child in PanelMovies.Children)
                {
                    var m = (MovieItem)((System.Windows.Controls.Grid)child).Tag;
                    if (m == lastMovieItem)
                    {
                        PanelMovies.SelectedIndex = n;
                        break;
                    }
                    n++;
                }
            }

            if (addToNavigation)
            {
                Button b = Utility.GetMMCButton(movieItem.Title);
                b.Tag = movieItem;
                b.Click += NavigationButton_Click;
                b.Focusable = false;
                
                StackPanelNavigation.Children.Add(b);
            }
        }

        /// <summary>
        /// The first button leaves for the main menu. Any other button pops every button above it
        /// and redraws its node without pushing a new button, so the stack ends at the clicked
        /// level. RefreshPanelMovies calls this with the top button, which pops nothing.
        /// </summary>
        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            if(StackPanelNavigation.Children[0]==sender)
            {
                _screensaverTimer.Stop();
                StateNavigator.Navigate(MmcPage.MainMenu);
                return;
            }
            else
            while (StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] != sender)
            {
                StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
            }

            MovieItem movieItem = (MovieItem) ((Button) sender).Tag;
            AddElementsToMoviesPanel(movieItem, false);
        }

        /// <summary>
        /// A first click selects a tile. A click on the tile that is already selected plays or
        /// resumes it, or opens it when it is a folder that exists on disk. ClickCount must be 1,
        /// so the second press of a double click does not start playback again. Handled stops the
        /// press from bubbling further.
        /// </summary>
        private void grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement uiElement = sender as UIElement;
            if (uiElement != null)
            {
                if (PanelMovies.SelectedItem == uiElement)
                {
                    MovieItem item = SelectedMovieItem;

                    if (e.ClickCount == 1)
                    {
                        // playFolder is false for plain folders, which makes PlayMovie open them
                        // as a new level.
                        PlayOrResumeMovie(item, item.IsFile || item.IsFolderMovie);
                    }
                }
                else
                {
                    PanelMovies.SelectedItem = uiElement;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Makes the NFO view visible and fades it in. Focus goes to its close button, whose
        /// KeyDown handler scrolls the text. The text box is sized to 70% of the page height and
        /// does not wrap.
        /// </summary>
        private void ShowNfo(MovieItem item)
        {
            GridNfo.Visibility = Visibility.Visible;
            ButtonGridNfoClose.FocusWhenReady();
            if (item != null)
            {
                TextBoxNfo.Height = ActualHeight*0.7;
                TextBoxNfo.TextWrapping = TextWrapping.NoWrap;
                TextBoxNfo.Text = item.Nfo + Environment.NewLine;
                TextBoxNfo.ScrollToHome();
            }


            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4));
            GridNfo.BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// Returns true and remembers key while a slide animation is running. After the animation,
        /// the first call clears the remembered key; that reset is what stops a key replayed by
        /// FireLastKeyPressedWhileAnimating from being replayed again.
        /// </summary>
        private bool IsAnimating(MediaCenterButton key)
        {
            if (_animating)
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
        /// Each press restarts the idle timer. The press goes to the topmost visible layer in this
        /// order: NFO view, playlist, information overlay, popup, then tile browsing, and Clear or
        /// Back closes that layer. While browsing, Back walks up a level, Left and Right move the
        /// selection, Enter, Space and Play play a movie or open a folder, Up opens the playlist
        /// and Down opens the information overlay.
        /// </summary>
        private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            // Calling Stop and then Start resets the timer's countdown to the full interval.
            _screensaverTimer.Stop();
            _screensaverTimer.Start();

            if (IsAnimating(e.Button))
                return;

            if (GridNfo.Visibility == Visibility.Visible)
            {
                if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                {
                    HideNfo();
                }
            }
            else if (GridPlaylist.Visibility == Visibility.Visible)
            {
                if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                {
                    HidePlayList();
                }
            }
            else
                if (GridMovieInformation.Visibility == Visibility.Visible)
                {
                    if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                    {
                        HideMovieInformation();
                    }
                }
                else if (GridPopup.Visibility == Visibility.Visible)
                {
                    if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                    {
                        HidePopup();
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
                        PanelMovies.MoveLeft(false);
                    }
                    else if (e.Button == MediaCenterButton.Right)
                    {
                        PanelMovies.MoveRight(false);
                    }
                    else if (e.Button == MediaCenterButton.Enter || e.Button == MediaCenterButton.Space || e.Button == MediaCenterButton.Play)
                    {
                        MovieItem item = SelectedMovieItem;
                        if (item != null)
                        {
                            if (item.IsFile || item.IsFolderMovie)
                            {
                                PlayOrResumeMovie(item, true);
                            }
                            else
                            {
                                AddElementsToMoviesPanel(item, true);
                            }
                        }
                    }
                    else if (e.Button == MediaCenterButton.Up)
                    {
                        if (GridMovieInformation.Visibility == Visibility.Visible)
                        {
                            HideMovieInformation();
                        }
                        else if (GridPlaylist.Visibility == Visibility.Hidden)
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
                        else if (GridMovieInformation.Visibility == Visibility.Hidden)
                        {
                            ShowMovieInformation();
                        }
                    }
                }
        }

        /// <summary>
        /// Goes back from the tile view. With only "Menu" and the root on the stack, it leaves for
        /// the main menu. Otherwise it pops the top button and redraws the level now on top,
        /// selecting the item that was just left.
        /// </summary>
        private void GoBack()
        {
            GridMovieInformation.Visibility = Visibility.Hidden;
            GridPlaylist.Visibility = Visibility.Hidden;

            if (StackPanelNavigation.Children.Count <= 2)
            {
                _screensaverTimer.Stop();
                StateNavigator.Navigate(MmcPage.MainMenu);
            }
            else
            {
                MovieItem lastItem = (MovieItem)((Button)StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1]).Tag;
                StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);

                if (StackPanelNavigation.Children.Count == 1)
                {
                    AddElementsToPanelMovies(_root, false, lastItem);
                }
                else
                {
                    UIElement element = StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1];

                    Button button = element as Button;
                    if (button != null)
                    {
                        AddElementsToPanelMovies((MovieItem)button.Tag, false, lastItem);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the current level through its top navigation button, then restores the previous
        /// selection index.
        /// </summary>
        public void RefreshPanelMovies()
        {
            int selectedIndex = PanelMovies.SelectedIndex;
            NavigationButton_Click(StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1], null);
            PanelMovies.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Called by the player when playback stops; positions are in milliseconds. A stop past the
        /// first minute, or in any later track, records LastPlayed, increments PlayCount and saves
        /// the cache. For a 100-minute total, stopping at 80 minutes (80 × 1.2 = 96 &lt; 100) saves
        /// a resume point, while stopping at 85 minutes (102) clears it unless a later track
        /// remains. Returns true only when playback reached its end with repeat chosen and shutdown
        /// not; otherwise both flags are cleared.
        /// </summary>
        public bool VideoEnded(double position, double total, int trackNumber)
        {
            if (_currentPlaying != null)
            {
                if (position > 60 * 1000 || trackNumber > 0)
                {
                    if ((position * 1.2 < total)
                        || (_currentPlaying.Children != null && trackNumber < _currentPlaying.Children.Count - 1))
                        // Not complete or not last in folder.
                    {
                        _currentPlaying.ResumePosition = position;
                        _currentPlaying.ResumeFromDate = DateTime.Now;
                        _currentPlaying.ResumeTrackNumber = trackNumber;
                    }
                    else
                    {
                        _currentPlaying.ResumePosition = null;
                        _currentPlaying.ResumeFromDate = null;
                    }

                    _currentPlaying.LastPlayed = _lastPlayed;
                    _currentPlaying.PlayCount = _currentPlaying.PlayCount + 1;

                    SaveMovieXml();
                }

                // Only a playback that reached its end triggers the finished action, and shutdown
                // takes precedence over repeat. Returning true skips the reset below, so repeat
                // stays set for the next end.
                if (position >= total)
                {
                    if (_shutdownWhenDone == true)
                    {
                        ShutdownInTwentyfiveSeconds();
                    }
                    else if (_repeatWhenDone == true)
                    {
                        return true;
                    }
                }
            }
            _shutdownWhenDone = false;
            _repeatWhenDone = false;

            return false;
        }

        /// <summary>
        /// Shows a popup with a label and a focused Cancel button, then starts a 25-second
        /// countdown on _shutDownTimer.
        /// </summary>
        private void ShutdownInTwentyfiveSeconds()
        {
            GridPopupContent.Children.Clear();
            GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
            GridPopup.VerticalAlignment = VerticalAlignment.Center;

            StackPanel spOuter = new StackPanel();
            spOuter.HorizontalAlignment = HorizontalAlignment.Center;
            spOuter.VerticalAlignment = VerticalAlignment.Center;
            spOuter.Orientation = Orientation.Horizontal;
            Label label = new Label();
            label.Content = "Shutting down in 25 seconds...";
            label.FontSize = 40;
            label.Foreground = new SolidColorBrush(Colors.White);
            label.Margin = new Thickness(2, 100, 2, 2);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Top;
            GridPopupContent.Children.Add(label);

            Button buttonCancel = new Button();
            buttonCancel.Style = (Style)FindResource("ButtonStyleNormal");
            buttonCancel.Foreground = new SolidColorBrush(Colors.White);
            buttonCancel.FontSize = 25;
            buttonCancel.Content = "Cancel";
            buttonCancel.Click += buttonCancel_Click;
            spOuter.Children.Add(buttonCancel);


            GridPopupContent.Children.Add(spOuter);

            MakePopupVisibleButLowOpacity();

            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            buttonCancel.FocusWhenReady();
            GridPopup.BeginAnimation(OpacityProperty, da);

            ShowPopupBackground();

            _shutdownSeconds = 25;
            // The label is captured in the handler so each tick rewrites the text of the popup
            // shown here; the handler of an earlier popup is removed first. Cancelling stops the
            // timer in buttonCancel_Click.
            _shutDownTimer.Tick -= _shutDownTimerTick;
            _shutDownTimerTick = delegate { ShutDownTimerTick(label); };
            _shutDownTimer.Tick += _shutDownTimerTick;
            _shutDownTimer.Start();
        }

        /// <summary>
        /// Each one-second tick lowers the count and rewrites the label, so it reads 24 down to 0.
        /// The tick after the count reaches 0 calls Utility.Shutdown, about 26 seconds after the
        /// countdown starts.
        /// </summary>
        private void ShutDownTimerTick(Label label)
        {
            if (_shutdownSeconds > 0)
            {
                _shutdownSeconds--;
                label.Content = String.Format("Shutting down in {0} seconds...", _shutdownSeconds);
            }
            else
            {
                Utility.Shutdown();
            }
        }

        /// <summary>
        /// True when a resume point above 1000 ms was saved within the last five days; a point
        /// saved four days ago qualifies and one saved six days ago does not.
        /// </summary>
        private bool DoResume(MovieItem item)
        {
            if (item.ResumeFromDate != null && item.ResumePosition != null)
            {
                if (item.ResumeFromDate.Value.AddDays(5) >= DateTime.Now)
                {
                    if (item.ResumePosition.Value > 1000)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When DoResume holds, a popup asks whether to resume, start over or cancel, with Resume
        /// focused; each play button starts playback and then fades the popup. Otherwise playback
        /// starts at once from the beginning, which also clears the saved resume point.
        /// </summary>
        private void PlayOrResumeMovie(MovieItem item, bool playFolder)
        {
            if (item != null)
            {
                if (DoResume(item))
                {
                    GridPopupContent.Children.Clear();
                    GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
                    GridPopup.VerticalAlignment = VerticalAlignment.Center;

                    StackPanel outer = new StackPanel();
                    outer.HorizontalAlignment = HorizontalAlignment.Center;
                    outer.VerticalAlignment = VerticalAlignment.Center;
                    outer.Orientation = Orientation.Horizontal;
                    outer.Margin = new Thickness(0, 50, 0, 0);
                    Label l = new Label();
                    l.Content = "Resume or play the beginning";
                    l.FontSize = 40;
                    l.Foreground = new SolidColorBrush(Colors.White);
                    l.Margin = new Thickness(0, -50, 0, 0);
                    l.HorizontalAlignment = HorizontalAlignment.Center;
                    l.VerticalAlignment = VerticalAlignment.Center;
                    GridPopupContent.Children.Add(l);                   

                    Button buttonResume = Utility.GetMMCButton("Resume from " + Utility.MillisecondsToDisplayString(item.ResumePosition.Value));
                    buttonResume.Click += delegate
                                          {
                                              PlayMovie(item, playFolder, true);
                                              HidePopup();
                                          };
                    outer.Children.Add(buttonResume);

                    Button buttonPlayBeginning = Utility.GetMMCButton("Play from the beginning");
                    buttonPlayBeginning.Click += delegate
                                                 {
                                                     PlayMovie(item, playFolder);
                                                     HidePopup();
                                                 };
                    outer.Children.Add(buttonPlayBeginning);

                    Button buttonCancel = Utility.GetMMCButton("Cancel");
                    buttonCancel.Click += delegate
                                          {
                                              HidePopup();
                                          };
                    outer.Children.Add(buttonCancel);

                    GridPopupContent.Children.Add(outer);

                    MakePopupVisibleButLowOpacity();

                    DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
                    GridPopup.BeginAnimation(OpacityProperty, da);

                    ShowPopupBackground();

                    buttonResume.FocusWhenReady();
                }
                else
                {
                    PlayMovie(item, playFolder, false);
                }
            }
        }

        /// <summary>
        /// Plays without resuming; in that case PlayMovie clears any stored resume point.
        /// </summary>
        private void PlayMovie(MovieItem item, bool playFolder)
        {
            PlayMovie(item, playFolder, false);
        }

        /// <summary>
        /// Callback from the player that carries a thumbnail path and a media path joined by '?',
        /// read through sender.ToString(), for example "thumb.jpg?movie.avi". It acts only when
        /// there are exactly two parts and both files exist. Every item whose first file is that
        /// media file gets the thumbnail as its poster, a new cached thumbnail and a reloaded
        /// image, and then the current level is redrawn.
        /// </summary>
        internal void ScreenCapUpdater(object sender, EventArgs e)
        {
            string[] fileNames = sender.ToString().Split('?');
            if (fileNames.Length == 2)
            {
                string thumbnailRelativeFileName = fileNames[0];
                string mediaFileName = fileNames[1];

                if (File.Exists(thumbnailRelativeFileName) && File.Exists(mediaFileName))
                {
                    var items = _root.GetMovieItems().Where(item => item.GetFirstFileName() == mediaFileName);
                    foreach (var item in items)
                    {
                        item.PosterFileName = thumbnailRelativeFileName;
                        item.SavePosterImageThumbnail();
                        item.PosterImage = Utility.LoadImage(item.PosterFileNameTemp, BitmapScalingMode.LowQuality);
                    }
                    RefreshPanelMovies();
                }
            }
        }

        /// <summary>
        /// Hides the overlays and stops the idle timer, then picks a target. A file that exists
        /// plays directly. Otherwise, with playFolder, a single-child item plays that child's file
        /// and a larger item plays its Children as a list; both record the item in _currentPlaying
        /// for VideoEnded. If neither applies, an existing folder opens as a new level. Without
        /// useResume, the resume point, track and date are cleared first, so starting over discards
        /// the old position.
        /// </summary>
        private void PlayMovie(MovieItem item, bool playFolder, bool useResume)
        {
            _screensaverTimer.Stop();
            GridMovieInformation.Visibility = Visibility.Hidden;
            GridPlaylist.Visibility = Visibility.Hidden;

            double resumePosition = 0;
            if (item.ResumePosition != null && useResume)
            {
                resumePosition = item.ResumePosition.Value;
            }
            else
            {
                item.ResumePosition = null;
                item.ResumeTrackNumber = 0;
                item.ResumeFromDate = null;
            }

            if (item.IsFile && File.Exists(item.FileName))
            {
                _lastPlayed = DateTime.Now;

                StateNavigator.NavigateToVideoPlayer(item.FileName, item.Title, resumePosition, VideoEnded, ScreenCapUpdater);
                _currentPlaying = item;
            }
            else if (playFolder)
            {
                _lastPlayed = DateTime.Now;
                if (item.Children.Count == 1)
                {
                    StateNavigator.NavigateToVideoPlayer(item.Children[0].FileName, item.Title, resumePosition, VideoEnded, ScreenCapUpdater);
                }
                else
                {
                    // ResumeTrackNumber goes with resumePosition, so playback of a multi-item list
                    // resumes in the track that VideoEnded recorded.
                    StateNavigator.NavigateToVideoPlayer(item.Children, item.Title, resumePosition, item.ResumeTrackNumber, VideoEnded, ScreenCapUpdater);
                }
                _currentPlaying = item;
            }
            else if (item.IsFolder && Directory.Exists(item.FolderName))
            {
                AddElementsToMoviesPanel(item, true);
            }
        }




        /// <summary>
        /// Fills and shows the information overlay, sliding it down from above the page (top margin
        /// −(height + 50)) into a 50 px margin with a bounce. _animating stays true until the
        /// bounce ends, and then any key pressed meanwhile is replayed.
        /// </summary>
        private void ShowMovieInformation()
        {
            _screensaverTimer.Stop();
            MovieItem item = SelectedMovieItem;

            if (item != null)
            {
                _animating = true;
                InitializeMovieInformation(item);
                GridMovieInformation.Visibility = Visibility.Visible;

                Thickness margin1 = new Thickness(50, -(ActualHeight + 50), 50, ActualHeight);
                Thickness margin2 = new Thickness(50);

                AnimationHelper ah = new AnimationHelper();
                ah.AnimateThicknessBounce(GridMovieInformation, margin1, margin2, false, delegate
                                                                           {
                                                                               _animating = false;
                                                                               FireLastKeyPressedWhileAnimating();
                                                                           });

                // Keeps focus on the add-to-playlist button if it already had it; otherwise
                // focuses Close.
                if (ButtonGridMovieInformationAddToPlaylist.IsFocused)
                {
                    ButtonGridMovieInformationAddToPlaylist.FocusWhenReady();
                }
                else
                {
                    ButtonGridMovieInformationClose.FocusWhenReady();
                }
            }
        }

        /// <summary>
        /// Slides the overlay from its current margin back above the page over 0.3 s.
        /// HideMovieInformationCompleted hides it first and postEvent runs after. This overload
        /// does not check _animating.
        /// </summary>
        private void HideMovieInformation(EventHandler postEvent)
        {
            Thickness margin2 = new Thickness(50, -(ActualHeight + 50), 50, ActualHeight);
            ThicknessAnimation ta = new ThicknessAnimation(margin2, TimeSpan.FromSeconds(0.3));
            ta.Completed += HideMovieInformationCompleted;
            if (postEvent != null)
            {
                ta.Completed += postEvent;
            }
            GridMovieInformation.BeginAnimation(MarginProperty, ta);
        }

        /// <summary>
        /// Does nothing while a slide-in is running.
        /// </summary>
        private void HideMovieInformation()
        {
            if (!_animating)
            {
                HideMovieInformation(null);
            }
        }

        private void HideMovieInformationCompleted(object sender, EventArgs e)
        {
            GridMovieInformation.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Replays the key remembered during a slide. Up on a visible overlay or Down on a visible
        /// playlist closes that layer directly. Any other key goes through
        /// RemoteOrKeyboard_ButtonPressed as a keyboard press, where IsAnimating clears the
        /// remembered key.
        /// </summary>
        private void FireLastKeyPressedWhileAnimating()
        {
            if (_lastKeyPressedWhileAnimating != MediaCenterButton.None)
            {
                if (GridMovieInformation.Visibility == Visibility.Visible &&
                    _lastKeyPressedWhileAnimating == MediaCenterButton.Up)
                {
                    HideMovieInformation();
                }
                else if (GridPlaylist.Visibility == Visibility.Visible &&
                         _lastKeyPressedWhileAnimating == MediaCenterButton.Down)
                {
                    HidePlayList();
                }
                else
                {
                    RemoteControlEventArgs ev = new RemoteControlEventArgs(_lastKeyPressedWhileAnimating,
                                                                           RemoteControl.InputDevice.Key);
                    RemoteOrKeyboard_ButtonPressed(null, ev);
                }
            }
        }

        /// <summary>
        /// Selects the first row if none is selected, then slides the playlist up from below the
        /// page into a 50 px margin. It mirrors ShowMovieInformation, including holding _animating
        /// true until the bounce ends.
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

            Thickness margin1 = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));
            Thickness margin2 = new Thickness(50);

            AnimationHelper ah = new AnimationHelper();
            ah.AnimateThicknessBounce(GridPlaylist, margin1, margin2, true, delegate
                                                                                   {
                                                                                       _animating = false;
                                                                                       FireLastKeyPressedWhileAnimating();
                                                                                   });

            ButtonPlaylistClose.FocusWhenReady();
        }

        /// <summary>
        /// Slides the playlist back below the page; does nothing while a slide-in is running.
        /// </summary>
        private void HidePlayList()
        {
            if (!_animating)
            {
                Thickness margin2 = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));
                ThicknessAnimation ta = new ThicknessAnimation(margin2, TimeSpan.FromSeconds(0.3));
                ta.Completed += HidePlayListCompleted;
                GridPlaylist.BeginAnimation(MarginProperty, ta);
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
        /// Shows a search popup with a text box, a Search button and a Cancel button. The Search
        /// button keeps its TextBox in Tag so buttonSearch_Click can read it, and focus goes to the
        /// text box.
        /// </summary>
        private void Search()
        {
            _screensaverTimer.Stop();
            GridPopupContent.Children.Clear();
            GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
            GridPopup.VerticalAlignment = VerticalAlignment.Center;

            StackPanel spOuter = new StackPanel();
            spOuter.HorizontalAlignment = HorizontalAlignment.Center;
            spOuter.VerticalAlignment = VerticalAlignment.Center;
            spOuter.Orientation = Orientation.Horizontal;
            Label l = new Label();
            l.Content = "Search";
            l.FontSize = 40;
            l.Foreground = new SolidColorBrush(Colors.White);
            l.Margin = new Thickness(2, 100, 2, 2);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.VerticalAlignment = VerticalAlignment.Top;
            GridPopupContent.Children.Add(l);


            TextBox textBox = new TextBox();
            textBox.FontSize = 30;
            textBox.Width = 400;
            textBox.Margin = new Thickness(2, 2, 2, 2);
            spOuter.Children.Add(textBox);

            Button buttonSearch = new Button();
            buttonSearch.Style = (Style)FindResource("ButtonStyleNormal");
            buttonSearch.Foreground = new SolidColorBrush(Colors.White);
            buttonSearch.FontSize = 25;
            buttonSearch.Content = "Search";
            buttonSearch.Tag = textBox;
            buttonSearch.Click += buttonSearch_Click;
            spOuter.Children.Add(buttonSearch);

            Button buttonCancel = new Button();
            buttonCancel.Style = (Style)FindResource("ButtonStyleNormal");
            buttonCancel.Foreground = new SolidColorBrush(Colors.White);
            buttonCancel.FontSize = 25;
            buttonCancel.Content = "Cancel";
            buttonCancel.Click += buttonCancel_Click;
            spOuter.Children.Add(buttonCancel);

            GridPopupContent.Children.Add(spOuter);

            MakePopupVisibleButLowOpacity();

            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            textBox.FocusWhenReady();
            GridPopup.BeginAnimation(OpacityProperty, da);

            ShowPopupBackground();
        }

        /// <summary>
        /// Fades the dark backdrop from 0 to 0.5 alongside the popup's own fade-in.
        /// </summary>
        private void ShowPopupBackground()
        {
            DoubleAnimation da2 = new DoubleAnimation(0, 0.5, TimeSpan.FromSeconds(0.3));

            RectangleGridPopupBackground.BeginAnimation(OpacityProperty, da2);
        }

        /// <summary>
        /// Shared by the search and shutdown popups. Stops any countdown and resets the playlist's
        /// finished action to none before fading the popup.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            _shutDownTimer.Stop();
            ButtonPlaylistFinishedAction.Content = ActionNone;
            HidePopup();
        }

        /// <summary>
        /// Fades the NFO view out over 0.4 s and hides it once the fade completes.
        /// </summary>
        private void HideNfo()
        {
            DoubleAnimation da = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4));
            da.Completed += HideNfoCompleted;
            GridNfo.BeginAnimation(OpacityProperty, da);
        }

        private void HideNfoCompleted(object sender, EventArgs e)
        {
            GridNfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Matches titles in the current level by case-insensitive substring, so "alien" finds
        /// "Aliens", and an empty box matches every title. The results become a new navigation
        /// level titled with the search text. The popup fades out directly here rather than through
        /// HidePopup.
        /// </summary>
        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox) ((Button) sender).Tag;
            string searchText = textBox.Text.ToUpper();

            MovieItem root = MakeMovieRoot("Search: " + textBox.Text);

            var list = from i in GetActiveMovieList().GetMovieItems()
                       where i.Title.ToUpper().Contains(searchText)
                       orderby i.Title
                       select i;
            foreach (var movieItem in list)
            {
                root.Children.Add(movieItem);
            }

            DoubleAnimation opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4));
            opacityAnimation.Completed += HidePopupCompleted;

            GridPopup.BeginAnimation(OpacityProperty, opacityAnimation);

            HidePopupBackground();

            AddElementsToMoviesPanel(root, true);
        }

        /// <summary>
        /// Shows a "Please wait..." popup whose label the worker's progress reports update. The
        /// scan starts only after the popup has faded in, through ShowScanPopUpCompleted.
        /// </summary>
        private void Scan()
        {
            GridPopupContent.Children.Clear();
            GridPopup.HorizontalAlignment = HorizontalAlignment.Center;
            GridPopup.VerticalAlignment = VerticalAlignment.Center;
            _labelScanning = new Label();
            _labelScanning.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            _labelScanning.Content = "Please wait...";
            _labelScanning.FontSize = 30;
            _labelScanning.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            _labelScanning.HorizontalAlignment = HorizontalAlignment.Center;
            _labelScanning.Margin = new Thickness(2, 2, 2, 2);
            _labelScanning.VerticalAlignment = VerticalAlignment.Center;
            GridPopupContent.Children.Add(_labelScanning);

            MakePopupVisibleButLowOpacity();

            DoubleAnimation da = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            da.Completed += ShowScanPopUpCompleted;
            GridPopup.BeginAnimation(OpacityProperty, da);

            ShowPopupBackground();
        }

        void ShowScanPopUpCompleted(object sender, EventArgs e)
        {
            RebuildXml();
        }

        /// <summary>
        /// Counterpart of ShowPopupBackground, running over 0.4 s to match the popup's fade-out.
        /// </summary>
        private void HidePopupBackground()
        {
            DoubleAnimation da2 = new DoubleAnimation(0.5, 0, TimeSpan.FromSeconds(0.4));

            RectangleGridPopupBackground.BeginAnimation(OpacityProperty, da2);
        }


        #endregion Methods

        /// <summary>
        /// Adapter that lets InitializeNavigation be attached to an animation's Completed event.
        /// </summary>
        private void InitializeNavigation(object sender, EventArgs e)
        {
            InitializeNavigation();
        }

        /// <summary>
        /// Plays from the double-clicked row to the end. For five rows with row 2 selected, a
        /// temporary "Playlist" item holds rows 2, 3 and 4. Rows come from the list box, so entries
        /// with missing files are not included. Without a selection, the whole playlist plays. The
        /// finished-action flags are not set on this path.
        /// </summary>
        private void ListBoxPlaylist_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_playlist != null && _playlist.Children.Count > 0)
            {
                if(ListBoxPlaylist.SelectedItem != null)
                {
                    MovieItem m = new MovieItem();
                    m.Title = "Playlist";
                    m.FolderName = ".";
                    m.Children = new List<MovieItem>();

                    int n;
                    for (n = ListBoxPlaylist.SelectedIndex; n < ListBoxPlaylist.Items.Count; n++ )
                    {
                        m.Children.Add((MovieItem) ((ListBoxItem) ListBoxPlaylist.Items[n]).Tag);
                    }
                    PlayMovie(m, true);

                }
                else
                {
                    PlayMovie(_playlist, true);
                }
            }
        }

        /// <summary>
        /// Down closes the playlist; during a slide, IsAnimating remembers the key for replay
        /// instead.
        /// </summary>
        private void ButtonPlaylist_KeyDown(object sender, KeyEventArgs e)
        {
            if(IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)))
                return;

            if (e.Key == Key.Down)
            {
                HidePlayList();
            }
        }

        /// <summary>
        /// Reads the finished-action button's text into the two flags that VideoEnded checks, then
        /// plays the whole playlist.
        /// </summary>
        private void ButtonPlaylistPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null && _playlist.Children.Count > 0)
            {
                _shutdownWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionShutdown;
                _repeatWhenDone = ButtonPlaylistFinishedAction.Content.ToString() == ActionRepeat;
                PlayMovie(_playlist, true);
            }
        }

        private void ButtonPlaylistClear_Click(object sender, RoutedEventArgs e)
        {
            _playlist.Children.Clear();
            ListBoxPlaylist.Items.Clear();
            SavePlayList();
        }

        /// <summary>
        /// Orders entries by a random key from 0 to 999; OrderBy keeps the original order for
        /// entries with equal keys.
        /// </summary>
        private void ButtonPlaylistShuffle_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null && _playlist.Children.Count > 1)
            {
                System.Random random = new System.Random();
                _playlist.Children =
                    _playlist.Children.OrderBy(item => random.Next(1000)).ToList();
                RefreshPlaylist();
                ListBoxPlaylist.SelectedIndex = 0;
                SavePlayList();
            }
        }

        /// <summary>
        /// Sorts by title, or by title descending when the list is already ascending, so repeated
        /// presses toggle: [A, B, C] becomes [C, B, A], and pressing again gives [A, B, C] back.
        /// The comparison is by reference, element by element.
        /// </summary>
        private void ButtonPlaylistSort_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null && _playlist.Children.Count > 1)
            {
                List<MovieItem> sortedByTitle = _playlist.Children.OrderBy(item => item.Title).ToList();
                bool match = true;
                for(int n=0;n<sortedByTitle.Count;n++)
                {
                    if(match && (sortedByTitle[n] != _playlist.Children[n]))
                    {
                        match = false;
                    }
                }
                if(match)
                {
                    sortedByTitle = _playlist.Children.OrderByDescending(item => item.Title).ToList();
                }
                _playlist.Children = sortedByTitle;
                RefreshPlaylist();
                ListBoxPlaylist.SelectedIndex = 0;
                SavePlayList();
            }
        }

        /// <summary>
        /// Cycles None → Shutdown → Repeat → None; any other text also becomes None.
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


        private void ButtonGridNfoClose_Click(object sender, RoutedEventArgs e)
        {
            HideNfo();
        }

        /// <summary>
        /// Up and Down scroll the NFO text one line while focus stays on the close button, and
        /// Escape closes the view.
        /// </summary>
        private void ButtonGridNfoClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                TextBoxNfo.LineUp();
            }
            else if (e.Key == Key.Down)
            {
                TextBoxNfo.LineDown();
            }
            else if (e.Key == Key.Escape)
            {
                HideNfo();
            }
        }

        private void ButtonPlaylistMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 cannot move up; the selected entry swaps in _playlist with the entry of the
            // row above before the list box is rebuilt from it.
            if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 1)
            {
                int selectedIndex = ListBoxPlaylist.SelectedIndex;
                // PlaylistIndex maps both rows to _playlist positions. With [A, B (missing), C],
                // moving row 1 up swaps C with A to give [C, B, A], and B keeps its place.
                int index = PlaylistIndex(selectedIndex);
                int otherIndex = PlaylistIndex(selectedIndex - 1);

                var temp = _playlist.Children[index];
                _playlist.Children[index] = _playlist.Children[otherIndex];
                _playlist.Children[otherIndex] = temp;
                selectedIndex--;

                RefreshPlaylist();

                ListBoxPlaylist.SelectedIndex = selectedIndex;
                ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
                SavePlayList();
            }
        }

        /// <summary>
        /// The last row cannot move down. As in the move-up handler, the swap happens in _playlist
        /// through PlaylistIndex, so entries with missing files keep their places.
        /// </summary>
        private void ButtonPlaylistMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex >= 0 && ListBoxPlaylist.SelectedIndex < ListBoxPlaylist.Items.Count - 1)
            {
                int selectedIndex = ListBoxPlaylist.SelectedIndex;
                int index = PlaylistIndex(selectedIndex);
                int otherIndex = PlaylistIndex(selectedIndex + 1);

                var temp = _playlist.Children[index];
                _playlist.Children[index] = _playlist.Children[otherIndex];
                _playlist.Children[otherIndex] = temp;
                selectedIndex++;

                RefreshPlaylist();

                ListBoxPlaylist.SelectedIndex = selectedIndex;
                ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
                SavePlayList();
            }
        }

        /// <summary>
        /// Moves the selection up one row; with no selection (−1) or at row 0, it selects row 0.
        /// </summary>
        private void ButtonPlaylistUp_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxPlaylist.Items.Count > 0)
            {
                if (ListBoxPlaylist.SelectedIndex >= 1 )
                {
                    ListBoxPlaylist.SelectedIndex--;
                }
                else
                {
                    ListBoxPlaylist.SelectedIndex = 0;
                }
                ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
            }
        }

        /// <summary>
        /// Moves the selection down one row unless it is on the last row; with no selection (−1),
        /// it selects row 0.
        /// </summary>
        private void ButtonPlaylistDown_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxPlaylist.Items.Count > 0 && ListBoxPlaylist.SelectedIndex < ListBoxPlaylist.Items.Count - 1)
            {
                ListBoxPlaylist.SelectedIndex ++;
                ListBoxPlaylist.ScrollIntoView(ListBoxPlaylist.SelectedItem);
            }
        }

        /// <summary>
        /// Removes the entry behind the selected row. If the last row was removed, the selection
        /// moves up one: with three rows and row 2 removed, row 1 is selected. Emptying the list
        /// leaves nothing selected.
        /// </summary>
        private void ButtonPlaylistRemove_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxPlaylist.SelectedIndex >= 0)
            {
                int selectedIndex = ListBoxPlaylist.SelectedIndex;
                _playlist.Children.RemoveAt(PlaylistIndex(selectedIndex));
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
        /// The _playlist index of a list box row; entries whose file is missing have no row, so
        /// only the ones that exist are counted.
        /// </summary>
        private int PlaylistIndex(int row)
        {
            // For entries [A, B (missing), C] and row 1, A uses up the row count, B is skipped
            // without counting, and C ends the loop, so 2 is returned. A row past the last one
            // returns Children.Count.
            int index = 0;
            for (; index < _playlist.Children.Count; index++)
            {
                if (File.Exists(_playlist.Children[index].FileName) && row-- == 0)
                    break;
            }
            return index;
        }

        /// <summary>
        /// Rebuilds every list box row from _playlist. The selection is lost, and callers set it
        /// again.
        /// </summary>
        private void RefreshPlaylist()
        {
            ListBoxPlaylist.Items.Clear();
            foreach (var item in _playlist.Children)
            {
                AddPlaylistItem(item);
            }
        }

        private void ButtonGridMovieInformationClose_Click(object sender, RoutedEventArgs e)
        {
            HideMovieInformation();
        }

        /// <summary>
        /// Adds the selected item, or all the files of a selected folder, then closes the overlay.
        /// </summary>
        private void ButtonGridMovieInformationAddToPlaylist_Click(object sender, RoutedEventArgs e)
        {
            MovieItem item = SelectedMovieItem;
            if (item != null)
            {
                AddToPlaylist(item);
            }
        }


        /// <summary>
        /// Slides the information overlay away and opens the "More" popup once it is gone.
        /// </summary>
        private void ButtonGridMovieInformationMore_Click(object sender, RoutedEventArgs e)
        {
            HideMovieInformation(HideMovieInformationCompletedNowMore);
        }
    }
}
