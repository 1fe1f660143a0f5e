/*
 * Edits a movie's metadata through text boxes, for a single file or folder movie, or for each
 * child of a folder stepped through with Previous and Next. Start must run before the page is
 * used: it picks the mode, fills the boxes, hooks the remote or keyboard handler and stores the
 * callback. Save writes the boxes back into the current item and persists it. In single mode it
 * then calls the callback and navigates back; in folder mode it flashes a saved label and runs the
 * callback only when Cancel or Done leaves the page. An IMDb search overlay slides in over the
 * form, and picking a result fills the boxes without saving.
 */
namespace MultiMediaCenter
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using MultiMediaCenter.RemoteControl;

    /// <summary>
    /// Interaction logic for PageMovieMetaInformation.xaml
    /// </summary>
    public partial class PageMovieMetaInformation : Page
    {
        /// <summary>
        /// Created once in the constructor and used both for the title search and for the exact
        /// lookup of a chosen result.
        /// </summary>
        private Imdb _imdbDatabase;
    
        /// <summary>
        /// _currentMovieItem
        /// </summary>
        private MovieItem _currentMovieItem;

        /// <summary>
        /// _parentMovieItem
        /// </summary>
        private MovieItem _parentMovieItem;
        
        /// <summary>
        /// _currentIndex
        /// </summary>
        private int _currentIndex;

        /// <summary>
        /// afterEditMethod
        /// </summary>
        private DelegateMovieItemEdited afterEditMethod;

        /// <summary>
        /// doCallAfterEditMethod
        /// </summary>
        private bool doCallAfterEditMethod;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public PageMovieMetaInformation()
        {
            this.InitializeComponent();
            this.TextBoxPlot.TextWrapping = TextWrapping.Wrap;
            this._imdbDatabase = new Imdb();
        }

        /// <summary>
        /// Takes the item to edit and the callback to run after saving. The navigation controls
        /// start hidden and become visible only for a folder that has at least one child.
        /// </summary>
        internal void Start(MovieItem movieItem, DelegateMovieItemEdited movieItemEdited)
        {
            this.ButtonPrevious.Visibility = Visibility.Hidden;
            this.ButtonNext.Visibility = Visibility.Hidden;
            this.LabelXOfY.Visibility = Visibility.Hidden;

            if (Imdb.IsImdbAvailable())
            {
                this.ButtonSearchImdb.Visibility = Visibility.Visible;
            }
            else
            {
                this.ButtonSearchImdb.Visibility = Visibility.Hidden;
            }
            
            _currentMovieItem = movieItem;
            ButtonCancel.Content = "Cancel";

            // For a null item no box is filled, but the handler and callback are still registered
            // below.
            if (movieItem != null)
            {
                // A folder movie is edited as one item, the same way as a file.
                if (movieItem.IsFile || movieItem.IsFolderMovie) // movieitem might be folder
                {
                    _parentMovieItem = null;
                    SetPageFromMovieItem(movieItem, true);
                }
                else if (movieItem.IsFolder && (movieItem.Children != null && movieItem.Children.Count > 0))
                {
                    ButtonCancel.Content = "Done";
                    ButtonPrevious.Visibility = Visibility.Visible;
                    ButtonNext.Visibility = Visibility.Visible;
                    LabelXOfY.Visibility = Visibility.Visible;

                    // A non-null _parentMovieItem marks folder mode; ButtonSave_Click checks it to
                    // defer the callback. The first child is shown.
                    _parentMovieItem = movieItem;
                    _currentIndex = 0;
                    ShowNavigationPosition();
                }
            }

            StateNavigator.AddRemoteButtonPressedEvent(new RemoteControlDevice.RemoteControlDeviceEventHandler(RemoteOrKeyboard_ButtonPressed));
            afterEditMethod = movieItemEdited;
            // Reset so that leaving before any save does not call the callback.
            doCallAfterEditMethod = false;
        }

        /// <summary>
        /// Press esc to come back
        /// </summary>
        private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            // While the search overlay is visible, Clear or Back closes only the overlay;
            // otherwise they leave the page.
            if (GridImdbSearchResults.Visibility == Visibility.Visible)
            {
                if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                {
                    HideImdbSearchResults();
                }
            }
            else
            {
                if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
                {
                    StateNavigator.NavigateBack();
                }
            }
        }

        /// <summary>
        /// _currentIndex, _currentMovieItem
        /// </summary>
        private void ShowNavigationPosition()
        {
            // The shown child becomes _currentMovieItem, so Save writes to that child. The label
            // is 1-based: index 0 of 5 children shows "1 of 5".
            _currentMovieItem = _parentMovieItem.Children[_currentIndex];
            SetPageFromMovieItem(_currentMovieItem, true);

            LabelXOfY.Content = string.Format("{0} of {1}", _currentIndex + 1, _parentMovieItem.Children.Count);
        }

        /// <summary>
        /// Convert string list to string
        /// </summary>
        /// <param name="list">string list</param>
        /// <returns>Converted</returns>
        private string ListToString(List<string> list)
        {
            // Puts "/" only between items, e.g. ["Drama", "War"] gives "Drama/War"; an empty list
            // gives an empty string.
            StringBuilder stringBuilder = new StringBuilder();

            foreach (string item in list)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append("/");
                }

                stringBuilder.Append(item);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Convert string to list, split by "/" or "|"
        /// </summary>
        /// <param name="line">separated line by "/" or "|"</param>
        /// <returns>Converted</returns>
        private List<string> StringToList(string line)
        {
            List<string> list = new List<string>();

            // Splits on either separator and drops blank or whitespace-only pieces, but kept
            // pieces are not trimmed, e.g. "A / B||" gives ["A ", " B"].
            foreach (string item in line.Split(new char[] { '/', '|' }))
            {
                if (item.Trim().Length > 0)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Set page from movie item
        /// </summary>
        /// <param name="movieItem">movie item</param>
        /// <param name="includeFileName">true if include filename</param>
        private void SetPageFromMovieItem(MovieItem movieItem, bool includeFileName)
        {
            // False when filling from an IMDb result, so the label keeps the name of the item
            // being edited.
            if (includeFileName)
            {
                if (movieItem.IsFile)
                {
                    LabelFileName.Content = System.IO.Path.GetFileName(movieItem.FileName);
                }
                else if (movieItem.Children.Count == 1)
                {
                   // A folder with exactly one child shows that child's file name, not the folder
                   // path.
                   LabelFileName.Content = System.IO.Path.GetFileName(movieItem.Children[0].FileName); 
                }
                else
                {
                    // GetDirectoryName cuts the path at its last separator, so the label shows
                    // FolderName without its final component.
                    LabelFileName.Content = System.IO.Path.GetDirectoryName(movieItem.FolderName);
                }
            }

            TextBoxTitle.Text = movieItem.Title;
            TextBoxYear.Text = movieItem.Year;
            TextBoxRating.Text = movieItem.ImdbRating;
            TextBoxGenres.Text = ListToString(movieItem.Genres);
            TextBoxDirectors.Text = ListToString(movieItem.Directors);
            TextBoxActors.Text = ListToString(movieItem.Actors);
            TextBoxActresses.Text = ListToString(movieItem.Actresses);
            TextBoxPlot.Text = movieItem.Plot;
        }

        /// <summary>
        /// Get page from movie item
        /// </summary>
        /// <param name="movieItem">movie item</param>
        private void GetPageFromMovieItem(MovieItem movieItem)
        {
            movieItem.Title = TextBoxTitle.Text;
            movieItem.Year = TextBoxYear.Text;
            movieItem.ImdbRating = TextBoxRating.Text;
            // Genres go back through the single Genre string, while the other list fields are
            // split with StringToList.
            movieItem.Genre = TextBoxGenres.Text;
            movieItem.Directors = StringToList(TextBoxDirectors.Text);
            movieItem.Actors = StringToList(TextBoxActors.Text);
            movieItem.Actresses = StringToList(TextBoxActresses.Text);
            movieItem.Plot = TextBoxPlot.Text;
        }

        /// <summary>
        /// Event OK button
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            // The boxes are copied into the current item before SaveMovId persists it.
            GetPageFromMovieItem(_currentMovieItem);
            this._currentMovieItem.SaveMovId();

            // Single mode closes the page at once. Folder mode stays on the page so other children
            // can be edited, and records that the callback is owed.
            if (_parentMovieItem == null)
            {
                afterEditMethod();
                StateNavigator.NavigateBack();
            }
            else
            {
                ShowLabelInfoSaved();
                doCallAfterEditMethod = true;
            }
        }

        private void ShowLabelInfoSaved()
        {
            // Fades the label in from 0 to 1 over 0.3 seconds; the completion handler then fades
            // it out.
            DoubleAnimation animation = new DoubleAnimation(0d, 1d, TimeSpan.FromSeconds(0.3));
            animation.Completed += new EventHandler(ShowLabelInfoSavedCompleted);
            animation.DecelerationRatio = 0.9;
            LabelInfoSaved.BeginAnimation(Label.OpacityProperty, animation);
        }

        private void ShowLabelInfoSavedCompleted(object sender, EventArgs e)
        {
            // With no start value given, the fade-out begins at the label's current opacity, which
            // is 1 after the fade-in, and reaches 0 over 0.5 seconds.
            DoubleAnimation animation = new DoubleAnimation(0d, TimeSpan.FromSeconds(0.5));
            animation.AccelerationRatio = 0.1d;
            LabelInfoSaved.BeginAnimation(Label.OpacityProperty, animation);
        }

        /// <summary>
        /// Event Cancel button
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Set only by a save in folder mode, so the callback runs at most once when leaving.
            if (doCallAfterEditMethod)
            {
                afterEditMethod();
            }

            StateNavigator.NavigateBack();
        }

        /// <summary>
        /// Event Search IMDb button
        /// </summary>
        private void ButtonSearchImdb_Click(object sender, RoutedEventArgs e)
        {
            // Searches for whatever the title box holds at that moment, including unsaved edits.
            ShowImdbSearchResults(_imdbDatabase.Search(TextBoxTitle.Text));
        }

        private void ShowImdbSearchResults(List<string> list)
        {
            // Results are appended here and cleared only when the hide animation completes.
            foreach (string item in list)
            {
                ListBoxSearchResults.Items.Add(new ListBoxItem() { Content = item });
            }

            this.GridImdbSearchResults.Visibility = Visibility.Visible;

            // A top margin equal to the page height and a negative bottom margin place the grid
            // below the visible area; it then slides up to a 50 margin on all sides.
            Thickness from = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));
            Thickness to = new Thickness(50);

            ThicknessAnimation animation = new ThicknessAnimation(from, to, TimeSpan.FromSeconds(0.3));
            this.GridImdbSearchResults.BeginAnimation(Grid.MarginProperty, animation);
            this.ButtonImdbSearchResultsClose.Focus();
        }

        private void HideImdbSearchResults()
        {
            Thickness from = new Thickness(50, ActualHeight, 50, -(ActualHeight + 50));
            // Animates from the current margin back to the off-screen margin. Hiding the grid and
            // clearing the list wait for this to finish.
            ThicknessAnimation animation = new ThicknessAnimation(from, TimeSpan.FromSeconds(0.3));
            animation.Completed += new EventHandler(HideImdbSearchResultsCompleted);
            this.GridImdbSearchResults.BeginAnimation(Grid.MarginProperty, animation);
        }

        private void HideImdbSearchResultsCompleted(object sender, EventArgs e)
        {
            this.GridImdbSearchResults.Visibility = Visibility.Hidden;
            this.ListBoxSearchResults.Items.Clear();
        }

        private void ButtonImdbSearchResultsClose_Click(object sender, RoutedEventArgs e)
        {
            HideImdbSearchResults();
        }

        private void ButtonImdbSearchResultsSelect_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxSearchResults.SelectedItem != null)
            {
                // The chosen entry's text goes to SearchExact. A null result leaves the boxes
                // unchanged, and the overlay closes in either case.
                MovieItem item = _imdbDatabase.SearchExact((ListBoxSearchResults.SelectedItem as ListBoxItem).Content.ToString());

                if (item != null)
                {
                    // Only the boxes change; the item is written only when Save is pressed.
                    SetPageFromMovieItem(item, false);
                }
            }

            HideImdbSearchResults();
        }

        /// <summary>
        /// Event Previous button
        /// </summary>
        private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the first child, and Next stops at the last; neither wraps around.
            if (_currentIndex > 0)
            {
                _currentIndex--;
                ShowNavigationPosition();
            }
        }

        /// <summary>
        /// Event Next button
        /// </summary>
        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            // _parentMovieItem is set only in folder mode, which is the only mode where this
            // button is shown.
            if (_currentIndex < _parentMovieItem.Children.Count - 1)
            {
                _currentIndex++;
                ShowNavigationPosition();
            }
        }
    }
}
