/*
 * Shows photos falling down the page as a screensaver. Start wraps the file names in items, trims
 * them to at most 150 by removing random ones, and subscribes to remote and keyboard presses.
 * Start must run before the page loads, since StartScreenSaver reads the list then and launches up
 * to fifteen scrollers. Each scroller animates an Image's top margin from above the page to below
 * it, and its completion removes that image and starts another from a random item. A button press,
 * a click on the background rectangle or a large mouse move calls GoBack, which empties the grid
 * and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MultiMediaCenter.RemoteControl;

namespace MultiMediaCenter
{
	/// <summary>
    /// Page that shows a scrolling photo screensaver
	/// </summary>
	public partial class PageScreensaver : Page
    {
        /// <summary>
        /// Items that can still be shown; items whose bitmap fails to load are removed, so the list
        /// can become empty.
        /// </summary>
        private List<ScreenSaverItem> _imageList;
        private readonly Random _random = new Random();

        /// <summary>
        /// Pairs a file name with its bitmap, which is loaded on first use and kept, so later picks
        /// of the same item skip the load.
        /// </summary>
        class ScreenSaverItem
        {
            public ScreenSaverItem(string fileName)
            {
                FileName = fileName;
            }

            public string FileName { get; set; }

            public BitmapSource BitmapSource { get; set; }
        }

        public PageScreensaver()
        {
            this.InitializeComponent();
            this.RectangleImageBackground.MouseDown += new MouseButtonEventHandler(RectangleImageBackground_MouseDown);
            this.Loaded += PageScreensaver_Loaded;
        }

        private Point _lastMousePosition = new Point(0, 0);
        /// <summary>
        /// The recorded position is not updated after the first move, so distance is measured from
        /// it. From (500, 400), a move to (850, 420) gives a horizontal change of 350, above 300,
        /// and goes back.
        /// </summary>
        private void PageScreensaver_MouseMove(object sender, MouseEventArgs e)
        {
            var position = e.GetPosition(this.GridScreenSaver);

            //At this stage we need the lastMousePosition to be set, but we return so the screensaver doesn't go away
            if (_lastMousePosition.X == 0 && _lastMousePosition.Y == 0)
            {
                _lastMousePosition = position;
                return;
            }

            //300 x and 220 y: To make it more difficult to accidentally dismiss the screensaver.  
            if (Math.Abs(position.X - _lastMousePosition.X) > 300 || Math.Abs(position.Y - _lastMousePosition.Y) > 220)
            {
                GoBack();
            }
        }

        void PageScreensaver_Loaded(object sender, RoutedEventArgs e)
        {
            StartScreenSaver();
        }

        /// <summary>
        /// Removal keeps the survivors in their original order, so 400 names leave a random 150. An
        /// empty list later starts no scrollers.
        /// </summary>
        public void Start(List<String> imageFileNames)
        {
            this._imageList = new List<ScreenSaverItem>();
            foreach (var fileName in imageFileNames)
            {
                this._imageList.Add(new ScreenSaverItem(fileName));
            }

            var random = new Random();
            while (this._imageList.Count > 150)
            {
                this._imageList.Remove(this._imageList[random.Next(this._imageList.Count)]);
            }

            StateNavigator.AddRemoteButtonPressedEvent(RemoteOrKeyboard_ButtonPressed);
        }

        private void RemoteOrKeyboard_ButtonPressed(object sender, RemoteControlEventArgs e)
        {
            GoBack();
        }

        void RectangleImageBackground_MouseDown(object sender, MouseButtonEventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// Clearing the grid also stops the replacement chain, because ImageScrollerCompleted only
        /// spawns a new image while the grid has children.
        /// </summary>
        public void GoBack()
        {
            this.MouseMove -= new MouseEventHandler(PageScreensaver_MouseMove);

            this.GridScreenSaver.Children.Clear();
            StateNavigator.NavigateBack();
        }

        private void StartScreenSaver()
        {
            var random = new Random();

            // Fifteen falling images run at once, and each one replaces itself when it finishes;
            // fewer when the list runs out of images that load.
            for (int i = 0; i < 15 && this._imageList.Count > 0; i++)
            {
                var listIndex = random.Next(this._imageList.Count);
                MakeImageScroller(this._imageList[listIndex]);
            }

            // Resets the marker so the first move after each start only records a position.
            this._lastMousePosition = new Point(0, 0);
            this.MouseMove += new MouseEventHandler(PageScreensaver_MouseMove);
        }

        private void MakeImageScroller(ScreenSaverItem item)
        {
            if (item.BitmapSource == null)
            {
                item.BitmapSource = Utility.LoadPhotoAsBitmapSource(item.FileName, 250);
            }
            
            // A failed load drops the image from the list and retries with another random image;
            // when none is left, no scroller is made.
            if (item.BitmapSource == null)
            {
                this._imageList.Remove(item);
                if (this._imageList.Count == 0)
                {
                    return;
                }
                var newRandomIndex = _random.Next(this._imageList.Count);
                this.MakeImageScroller(this._imageList[newRandomIndex]);
                return;
            }

            var newImage = new Image();
            newImage.RenderTransformOrigin = new Point(0, 0);
            newImage.Source = item.BitmapSource;
            newImage.Width = item.BitmapSource.PixelWidth;
            newImage.Height = item.BitmapSource.PixelHeight;
            
            this.GridScreenSaver.Children.Add(newImage);
            newImage.VerticalAlignment = VerticalAlignment.Top;
            newImage.HorizontalAlignment = HorizontalAlignment.Left;

            // The bound is page width minus image width, so the image must be no wider than the
            // page. On a 1920-wide page a 250-wide image gets a margin from 0 to 1669.
            var leftMargin = _random.Next((int)(this.ActualWidth - item.BitmapSource.PixelWidth));
            // Starts a full image height above the top and ends a full height below the bottom, so
            // the image enters and leaves out of view.
            var fromValue = new Thickness(leftMargin, -item.BitmapSource.PixelHeight, 0, 0);
            var toValue = new Thickness(leftMargin, this.ActualHeight + item.BitmapSource.PixelHeight, 0, 0);

            // Lasts 5 to 24 seconds. The lambda captures newImage, so its completion removes that
            // very image.
            this.Scroll(fromValue, toValue, newImage, TimeSpan.FromSeconds(_random.Next(20) + 5), (object sender, EventArgs e) => ImageScrollerCompleted(newImage));
        }

        private void Scroll(Thickness fromValue, Thickness toValue, Image newImage, TimeSpan timeSpan, EventHandler completedAction)
        {
            // HoldEnd keeps the image at its end margin until the completion handler removes it.
            var thicknessAnimation = new ThicknessAnimation(fromValue, toValue, timeSpan, FillBehavior.HoldEnd);

            if (completedAction != null)
            {
                thicknessAnimation.Completed += completedAction;
            }
            newImage.BeginAnimation(Image.MarginProperty, thicknessAnimation);
        }

        private void ImageScrollerCompleted(Image image)
        {
            // Keeps the number of falling images steady by replacing each finished one.
            if (this.GridScreenSaver.Children.Count > 0)
            {
                this.GridScreenSaver.Children.Remove(image);
                var random = new Random();
                var newRandomIndex = random.Next(this._imageList.Count);
                this.MakeImageScroller(this._imageList[newRandomIndex]);
            }
        }
	}
}
