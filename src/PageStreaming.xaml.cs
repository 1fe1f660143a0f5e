/*
 * Code-behind for a page that shows a tree of StreamingItem nodes as a row of tiles under a
 * breadcrumb bar. On first load the tree is read from the cached XML file, or a small default tree
 * is built and saved. Under a Danish culture the scraped video streams are then added, and the bar
 * and tiles are built. Tiles and breadcrumb buttons carry their StreamingItem in Tag, and that is
 * how selection, opening a folder, playing a stream and going back find their node. Start must be
 * called before remote and keyboard input reaches the page; the _animating flag gates that input
 * and popup hiding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MultiMediaCenter.RemoteControl;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;

namespace MultiMediaCenter
{
    public partial class PageStreaming
    {
        #region Fields

        /// <summary>
        /// Root of the tree; it is null until the first Loaded event, which is why that handler
        /// runs its setup only once.
        /// </summary>
        private StreamingItem _root;
        /// <summary>
        /// While true, key input is dropped and the parameterless HideMediaPopupCommands does
        /// nothing.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Key that arrived while animating; IsAnimating resets it to None on the next key it lets
        /// through.
        /// </summary>
        private MediaCenterButton _lastKeyPressedWhileAnimating;

        #endregion

        #region Page

        public PageStreaming()
        {
            InitializeComponent();
            Loaded += PageStreaming_Loaded;
            PanelMedia.SelectedIndexChanged += PanelMedia_SelectedIndexChanged;
        }

        #region PageStreaming_Loaded
        /// <summary>
        /// Setup runs only while _root is null, so a later Loaded event keeps the tree and the
        /// current view as they are.
        /// </summary>
        private void PageStreaming_Loaded(object sender, RoutedEventArgs e)
        {
            if (_root == null)
            {
                // The default tree is saved before the scraped streams are added, so in this path
                // the cache file holds only the default tree.
                if (File.Exists(StreamingItem.CacheXmlFile))
                {
                    LoadStreamingItemsXml();
                }
                else
                {
                    var video = new StreamingItem();
                    video.Title = "Streams";
                    video.Children.Add(new StreamingItem { ThumbnailImageFileName = "dr.jpg", Url = "http://sdfj", Title = "DR" });
                    _root = video;
                    SaveStreamingItemsXml();
                }

                // Either the UI culture or the formatting culture being Danish adds the scraped
                // streams. They go under a top-level node titled DK when there is one, otherwise
                // straight under the root, and the scrape finishes before the tiles are built.
                if (CultureInfo.CurrentUICulture.EnglishName.StartsWith("Danish") ||
                   CultureInfo.CurrentCulture.EnglishName.StartsWith("Danish"))
                {
                    StreamingItem streamingItemDk = _root.Children.Where(si => si.Title == "DK").FirstOrDefault();
                    if (streamingItemDk != null)
                    {
                        streamingItemDk.Children.Add(MultiMediaCenter.Classes.StreamScrapers.DrDotDk.GetVideoStreams());
                    }
                    else
                    {
                        _root.Children.Add(MultiMediaCenter.Classes.StreamScrapers.DrDotDk.GetVideoStreams());
                    }
                }

                InitializeNavigation();
            }
            
        }
        #endregion

        #region Start

        /// <summary>
        /// Registers the button handler with StateNavigator; remote and keyboard buttons reach this
        /// page only after this call.
        /// </summary>
        public void Start()
        {
            StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
        }

        #endregion

        /// <summary>
        /// Reads the Tag of the selected tile Grid, or returns null when the index is below zero.
        /// </summary>
        private StreamingItem SelectedStreamingItem
        {
            get
            {
                if (PanelMedia.SelectedIndex >= 0)
                {
                    return (StreamingItem)(PanelMedia.Children[PanelMedia.SelectedIndex] as Grid).Tag;
                }
                return null;
            }
        }
        #endregion

        #region Event handlers

        #region Panel media

        #region PanelMedia_SelectedIndexChanged

        private void PanelMedia_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            var streamingItem = SelectedStreamingItem;
            if (streamingItem != null)
            {
                // The position is one-based; for example, the third of five tiles shows 3 of 5.
                LabelXOfY.Content = string.Format("{0} of {1}", PanelMedia.SelectedIndex + 1, PanelMedia.Children.Count);


                if (!string.IsNullOrEmpty(streamingItem.Url))
                {
                    TextBlockMediaInfo.Text = "Url: " + streamingItem.Url;
                }
                else
                {
                    // Children with a Url count as streams and all others as folders. For example,
                    // three children of which two have a Url give 2 streams and 1 folder, shown as
                    // Folder contains one folder and 2 streams. When both counts are zero, the
                    // text stays empty.
                    int numberOfStreams = streamingItem.Children.Where(i => !string.IsNullOrEmpty(i.Url)).Count();
                    int numberOfFolders = streamingItem.Children.Count - numberOfStreams;


                    TextBlockMediaInfo.Text = string.Empty;

                    if (numberOfFolders > 0 && numberOfFolders == 1)
                    {
                        TextBlockMediaInfo.Text = "Folder contains one folder";
                    }
                    else if (numberOfFolders > 0)
                    {
                        TextBlockMediaInfo.Text = "Folder contains " + numberOfFolders.ToString() + " folders";
                    }

                    string andString = "Folder contains ";
                    if (TextBlockMediaInfo.Text.Length > 0)
                    {
                        andString = " and ";
                    }

                    if (numberOfStreams > 0 && numberOfStreams == 1)
                    {
                        TextBlockMediaInfo.Text += andString + " one stream";
                    }
                    else if (numberOfStreams > 0)
                    {
                        TextBlockMediaInfo.Text += andString + numberOfStreams.ToString() + " streams";
                    }
                }
            
                StackPanelMediaInfo.Visibility = Visibility.Visible;
            }
            else
            {
                LabelXOfY.Content = "No elements";
                StackPanelMediaInfo.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #endregion

        #region Popups

        #region PopupCommands

        #region ButtonPopupOpenFolder_Click

        private void ButtonPopupOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder();
        }

        #endregion

        #region OpenFolder

        private void OpenFolder()
        {
            var streamingItem = SelectedStreamingItem;
            if (streamingItem != null)
            {
                Utility.OpenFolder(streamingItem.FolderName);
            }
        }

        #endregion

        #endregion

        #region Information popup

        #region ButtonMediaPopupCommandsClose_Click

        private void ButtonMediaPopupCommandsClose_Click(object sender, RoutedEventArgs e)
        {
            HideMediaPopupCommands();
        }

        #endregion

        #region HideMediaPopupCommands

        /// <summary>
        /// Slides the popup up by animating its Margin to a top of minus (height + 50) over 0.3 s.
        /// On completion the popup is hidden first and then postEvent runs, in the order the
        /// handlers were added.
        /// </summary>
        private void HideMediaPopupCommands(EventHandler postEvent)
        {
            var marginHide = new Thickness(50, -(ActualHeight + 50), 50, ActualHeight);
            var hideCommands = new ThicknessAnimation(marginHide, TimeSpan.FromSeconds(0.3));
            hideCommands.Completed += HideMediaPopupCommandsCompleted;
            if (postEvent != null)
            {
                hideCommands.Completed += postEvent;
            }
            GridMediaPopupCommands.BeginAnimation(MarginProperty, hideCommands);
        }

        private void HideMediaPopupCommandsCompleted(object sender, EventArgs e)
        {
            GridMediaPopupCommands.Visibility = Visibility.Hidden;
        }

        private void HideMediaPopupCommands()
        {
            // Hiding is skipped while an animation is marked as running.
            if (_animating == false)
            {
                HideMediaPopupCommands(null);
            }
        }

        #endregion

        #endregion

        #region Event handlers

        /// <summary>
        /// While animating, the key is remembered and true is returned so the caller drops it.
        /// Otherwise any remembered key is cleared and false is returned.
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

        #region ButtonMediaPopupCommandsClose_KeyDown

        private void ButtonMediaPopupCommandsClose_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (IsAnimating(Utility.ConvertKeyToMediaCenterButton(e.Key)))
            {
                return;
            }

            // Up on the close button hides the commands popup; other keys are ignored here.
            if (e.Key == System.Windows.Input.Key.Up)
            {
                HideMediaPopupCommands();
            }
        }

        #endregion

        #endregion

        #endregion

        #endregion

        #region Load & save xml

        #region InitializeNavigation

        /// <summary>
        /// Rebuilds the breadcrumb bar. The Menu node has no children, so its call only clears the
        /// tiles and adds the first button; the root call then fills the tiles and adds the second
        /// button. As a result, button 0 always leads to the main menu and button 1 is the root.
        /// </summary>
        private void InitializeNavigation()
        {
            StackPanelNavigation.Children.Clear();

            AddElementsToMediaPanel(new StreamingItem { Title = "Menu", Children = new List<StreamingItem>()}, true);
            AddElementsToMediaPanel(_root, true);
        }

        #endregion

        /// <summary>
        /// Event-handler form of InitializeNavigation, so it can be attached to an EventHandler
        /// event.
        /// </summary>
        private void InitializeNavigation(object sender, EventArgs e)
        {
            InitializeNavigation();
        }
        #region AddElementsToMediaPanel

        #region AddElementsToMediaPanel

        private void AddElementsToMediaPanel(StreamingItem streamingItem, bool addToNavigation)
        {
            AddElementsToMediaPanel(streamingItem, addToNavigation, null);
        }

        #endregion

        /// <summary>
        /// Replaces all tiles with the children of parentItem sorted by title. When lastItem is
        /// given, the tile for it is selected, so going back keeps the place; otherwise the first
        /// tile is selected.
        /// </summary>
        private void AddElementsToMediaPanel(StreamingItem parentItem, bool addToNavigation, StreamingItem lastItem)
        {

            PanelMedia.Children.Clear();
            // Tiles are ordered by Title, so a tile's index is its place in that order, not in
            // Children.
            var sortedItems = parentItem.Children.OrderBy(item => item.Title);

            foreach (var streamingItem in sortedItems)
            {
                // Each tile Grid stacks a rounded background, then the image and title, then a
                // light border on top; its Tag holds the node.
                Grid gridItem = new Grid();

                Rectangle rectangle = new Rectangle();
                rectangle.Margin = new Thickness(2, 2, 2, 2);
                rectangle.RadiusX = 10;
                rectangle.RadiusY = 10;
                rectangle.Fill = (SolidColorBrush)FindResource("SolidBrushPopupBackground");

                gridItem.Children.Add(rectangle);

                StackPanel stackPanel = new StackPanel();
                stackPanel.Margin = new Thickness(5, 5, 5, 5);
                stackPanel.Orientation = Orientation.Vertical;

                Image image = new Image();
                image.Margin = new Thickness(2, 2, 2, 2);
                image.HorizontalAlignment = HorizontalAlignment.Stretch;
                image.VerticalAlignment = VerticalAlignment.Stretch;
                image.Tag = streamingItem;
                // A thumbnail takes precedence; without one, nodes lacking a Url get the folder
                // style and all others the streaming style.
                if (!string.IsNullOrEmpty(streamingItem.ThumbnailImageFileName))
                {
                    image.Source = streamingItem.ThumbnailImage;
                }
                else if (string.IsNullOrEmpty(streamingItem.Url))
                {
                    image.Style = (Style) FindResource("ImageVideoFolder");
                }
                else
                {
                    image.Style = (Style) FindResource("ImageMainMenuStreaming");
                }

                stackPanel.Children.Add(image);

                Label label = new Label();
                label.Foreground = new SolidColorBrush(Colors.Black);
                label.Content = streamingItem.Title;
                label.FontSize = 14;
                label.Foreground = new SolidColorBrush(Colors.White);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(2, 2, 2, 2);
                label.VerticalAlignment = VerticalAlignment.Bottom;
                stackPanel.Children.Add(label);

                gridItem.Children.Add(stackPanel);

                gridItem.Tag = streamingItem;

                Border border = new Border();
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(250, 250, 250));
                border.BorderThickness = new Thickness(2);
                border.CornerRadius = new CornerRadius(10);
                gridItem.Children.Add(border);

                gridItem.MouseLeftButtonDown += PanelMediaElement_MouseLeftButtonDown;

                // The label is measured at its natural size and its font is scaled so its width
                // matches the image width. For example, a 200 wide image and an 80 wide label
                // multiply the font size by 2.5.
                if (image.Source != null)
                {
                    // Adjust font size
                    Size size = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
                    label.Measure(size);
                    label.Arrange(new Rect(label.DesiredSize));

                    double factorWidth = image.Source.Width / label.ActualWidth;

                    label.FontSize *= factorWidth;
                    label.Measure(size);
                    label.Arrange(new Rect(label.DesiredSize));

                    // If the image is taller than 40 and the label takes more than a fifth of its
                    // height, the font is shrunk by the excess. For example, height 100 and label
                    // height 25 give a ratio of 4, a factor of 1.25, and the font size divided by
                    // 1.25.
                    if (image.Source.Height > 40 && image.Source.Height / label.ActualHeight < 5)
                    {
                        double factor = 5 / (image.Source.Height / label.ActualHeight);
                        label.FontSize /= factor;
                    }
                }

                PanelMedia.Children.Add(gridItem);
            }

            StreamingItem smi;

            // With no lastItem the first tile is selected. Otherwise the tile whose Tag is the
            // same object as lastItem is selected, and no index is set if none matches.
            if (lastItem == null)
            {
                if (PanelMedia.Children.Count > 0)
                {
                    PanelMedia.SelectedIndex = 0;
                }
            }
            else
            {
                int index = 0;
                foreach (Grid grid in PanelMedia.Children)
                {
                    smi = (StreamingItem)grid.Tag;
                    if (smi == lastItem)
                    {
                        PanelMedia.SelectedIndex = index;
                        break;
                    }
                    index++;
                }
            }


            if (addToNavigation)
            {
                // The breadcrumb button also keeps its node in Tag. It is not focusable, so
                // keyboard focus is not moved onto the bar.
                Button button = Utility.GetMMCButton(parentItem.Title);
                button.Tag = parentItem;
                button.Click += NavigationButton_Click;
                button.Focusable = false;
                StackPanelNavigation.Children.Add(button);
            }
        }

        #endregion

        private void PanelMediaElement_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            UIElement element = sender as UIElement;
            if (element != null)
            {
                // A click on the already selected tile acts as Enter; a click on any other tile
                // only selects it.
                if (PanelMedia.SelectedItem == element)
                {
                    SelectedItemProcessEnter();
                }
                else
                {
                    PanelMedia.SelectedItem = element;
                }
                e.Handled = true;
            }
        }

        private void SelectedItemProcessEnter()
        {
            StreamingItem streamingItem = SelectedStreamingItem;
            if (streamingItem != null)
            {
                // Stream nodes play. Folder nodes replace the tiles with their children and push a
                // breadcrumb button for themselves.
                if (!string.IsNullOrEmpty(streamingItem.Url))
                {
                    PlayStream(streamingItem);
                }
                else
                {
                    AddElementsToMediaPanel(streamingItem, true);
                }
            }
        }

        private void PlayStream(StreamingItem item)
        {
            StateNavigator.NavigateToStreamPlayer(item.Url);
        }

        #endregion

        #region NavigationButton_Click

        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            // Button 0 is the Menu button and leaves for the main menu. Any other button removes
            // all buttons after it and shows its node's children without adding a button again.
            if (StackPanelNavigation.Children[0] == sender)
            {
                StateNavigator.Navigate(MmcPage.MainMenu);
            }
            else
            {
                while (StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] != sender)
                {
                    StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
                }
                StreamingItem crumbItem = (StreamingItem)(sender as Button).Tag;
                AddElementsToMediaPanel(crumbItem, false);
            }
        }

        #endregion


        #region Load

        #region LoadStreamingItemsXml

        private void LoadStreamingItemsXml()
        {
            if (File.Exists(StreamingItem.CacheXmlFile))
            {
                _root = DeserializeStreamingItems();
            }
        }

        #region DeserializeStreamingItems

        /// <summary>
        /// Reads the whole tree from the cache file; being static, it needs no page instance.
        /// </summary>
        public static StreamingItem DeserializeStreamingItems()
        {
            var deserializer = new XmlSerializer(typeof(StreamingItem));
            // The reader is closed also when Deserialize throws.
            using (TextReader reader = new StreamReader(StreamingItem.CacheXmlFile))
            {
                return (StreamingItem)deserializer.Deserialize(reader);
            }
        }

        #endregion

        #endregion

        #endregion

        #region Save

        #region SaveStreamingItemsXml

        private void SaveStreamingItemsXml()
        {
            // Overwrites the cache file with the tree under _root.
            var serializer = new XmlSerializer(typeof(StreamingItem));
            TextWriter writer = new StreamWriter(StreamingItem.CacheXmlFile);
            serializer.Serialize(writer, _root);
            writer.Close();
        }

        #endregion

        #endregion

        #region RemoteOrKeyboard_ButtonPressed

        private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            if (IsAnimating(e.Button))
            {
                return;
            }

            // Clear and Back go back, Left and Right move the selection, and Enter and Space open
            // the selected tile; other buttons do nothing.
            if (e.Button == MediaCenterButton.Clear || e.Button == MediaCenterButton.Back)
            {
                GoBack();
            }
            else if (e.Button == MediaCenterButton.Left)
            {
                PanelMedia.MoveLeft(false);
            }
            else if (e.Button == MediaCenterButton.Right)
            {
                PanelMedia.MoveRight(false);
            }
            else if (e.Button == MediaCenterButton.Enter || e.Button == MediaCenterButton.Space)
            {
                SelectedItemProcessEnter();
            }
        }

        #endregion

        #region GoBack

        private void GoBack()
        {
            // With only the Menu and root buttons left, going back leaves for the main menu.
            // Otherwise the last crumb is removed and the new last crumb's children are shown with
            // the removed node's tile selected. For example, with crumbs Menu, root, A, B,
            // removing B shows A's children with B selected.
            if (StackPanelNavigation.Children.Count <= 2)
            {
                StateNavigator.Navigate(MmcPage.MainMenu);
            }
            else
            {
                StreamingItem lastItem =
                    (StreamingItem)(StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1] as Button).Tag;

                StackPanelNavigation.Children.RemoveAt(StackPanelNavigation.Children.Count - 1);
                if (StackPanelNavigation.Children.Count == 1)
                {
                    AddElementsToMediaPanel(_root, false, lastItem);
                }
                else
                {
                    UIElement element = StackPanelNavigation.Children[StackPanelNavigation.Children.Count - 1];
                    Button buttonNext = element as Button;
                    if (buttonNext != null)
                    {
                        AddElementsToMediaPanel((StreamingItem)buttonNext.Tag, false, lastItem);
                    }
                }
            }
        }

        #endregion

    }
}
