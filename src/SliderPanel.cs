/*
 * Lays out its children as a circular carousel row. SelectedIndex, InitializeSelectedItem,
 * MoveLeft and MoveRight set _selectedIndex and _startIndex, the first child of a window of
 * NumberOfVisibleItems that wraps past the end of Children. They then invalidate arrange and raise
 * the bubbling SelectedIndexChanged event. ArrangeOverride collects the window plus the child just
 * outside each end, and AnimateAll animates each one's scale and translate transforms, enlarging
 * the selected child and its two neighbours. While that runs, _animating is set: unforced moves
 * are dropped and instead shorten later animations through the speed-up timer. A second timer
 * clears the flag once the last animation's duration has passed.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MultiMediaCenter
{
    public class SliderPanel : Panel
    {
        /// <summary>
        /// Set by AnimateAll and cleared by the completion timer or by an instant placement of the
        /// last child.
        /// </summary>
        private bool _animating;
        private Size _ourSize;
        /// <summary>
        /// Sum of the desired widths of every child arranged in the last pass, including the two
        /// outside neighbours.
        /// </summary>
        private double _totalChildWidth;
        /// <summary>
        /// Index in Children of the leftmost shown child.
        /// </summary>
        private int _startIndex;
        /// <summary>
        /// Raw selection; SelectedIndex reports -1 when this falls outside Children.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Child count when children were last positioned; a different count makes ArrangeOverride
        /// reselect the middle child.
        /// </summary>
        private int _lastChildrenCount;
        /// <summary>
        /// Milliseconds taken off AnimationMilliseconds for the next animations. Refused moves
        /// raise it, and the speed-up timer lowers it, in steps of SpeedUpStep.
        /// </summary>
        private double _speedUpAnimationMilliseconds;
        private const double SpeedUpStep = 50;
        /// <summary>
        /// When set, the next AnimateAll first snaps each shown child to the panel centre at scale
        /// 0.1, so the following animation grows them outward.
        /// </summary>
        private bool _doSetStartPosition = false;

        #region Dependency Properties
        /// <summary>
        /// Integer halving when centring leaves an odd count such as 9 with four items on each side
        /// of the selection.
        /// </summary>
        public int NumberOfVisibleItems
        {
            get { return (int)GetValue(NumberOfVisibleItemsProperty); }
            set { SetValue(NumberOfVisibleItemsProperty, value); }
        }
        public static readonly DependencyProperty NumberOfVisibleItemsProperty =
            DependencyProperty.Register("NumberOfVisibleItems", typeof(int), typeof(SliderPanel),
            new UIPropertyMetadata(Defaults.NumberOfVisibleItems));


        /// <summary>
        /// Pixels added after each placed child; the same amount is also subtracted once per child
        /// from the width shared among the slots.
        /// </summary>
        public int ItemGap
        {
            get { return (int)GetValue(ItemGapProperty); }
            set { SetValue(ItemGapProperty, value); }
        }
        public static readonly DependencyProperty ItemGapProperty =
            DependencyProperty.Register("ItemGap", typeof(int), typeof(SliderPanel),
            new UIPropertyMetadata(Defaults.ItemGap));


        public int AnimationMilliseconds
        {
            get { return (int)GetValue(AnimationMillisecondsProperty); }
            set { SetValue(AnimationMillisecondsProperty, value); }
        }
        public static readonly DependencyProperty AnimationMillisecondsProperty =
            DependencyProperty.Register("AnimationMilliseconds", typeof(int), typeof(SliderPanel),
            new UIPropertyMetadata(Defaults.AnimationMilliseconds));
        #endregion

        #region Initialize
        static SliderPanel()
        {
            _selectedIndexChangedEvent = EventManager.RegisterRoutedEvent("SelectedIndexChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SliderPanel));
        }
        #endregion

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so these
        /// handlers only touch plain fields; the speed-up is changed under a lock on its timer.
        /// </summary>
        Timer _speedUpAnimationTimer = new Timer(500);
        Timer _animationCompletedTimer = new Timer();
        /// <summary>
        /// A transparent rather than null background makes the whole panel area hit-testable.
        /// </summary>
        public SliderPanel()
            : base()
        {
            _speedUpAnimationTimer.Elapsed += SpeedUpAnimationTimer_Elapsed;
            _animationCompletedTimer.Elapsed += AnimationCompletedTimer_Elapsed;

            Background = Brushes.Transparent;
        }

        /// <summary>
        /// Every 500 ms lowers the speed-up by 50 until it reaches 0, then stops itself: 100
        /// becomes 50, then 0.
        /// </summary>
        private void SpeedUpAnimationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_speedUpAnimationTimer)
            {
                if (_speedUpAnimationMilliseconds > SpeedUpStep)
                    _speedUpAnimationMilliseconds -= SpeedUpStep;
                else
                {
                    _speedUpAnimationMilliseconds = 0;
                    _speedUpAnimationTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Adds 50 only while the sum stays below AnimationMilliseconds. With the default 125 it
        /// climbs 0, 50, 100 and then holds, leaving animations at least 25 ms long.
        /// </summary>
        private void StartSpeedUpAnimationTimer()
        {
            lock (_speedUpAnimationTimer)
            {
                if (_speedUpAnimationMilliseconds + SpeedUpStep < AnimationMilliseconds)
                    _speedUpAnimationMilliseconds += SpeedUpStep;
                if (!_speedUpAnimationTimer.Enabled)    //Don't start it if it's already running
                    _speedUpAnimationTimer.Start();
            }
        }

        #region Events
        #region SelectedIndexChanged
        private static readonly RoutedEvent _selectedIndexChangedEvent;

        /// <summary>
        /// This is used to raise an event if the SelectedIndex changes and
        /// the thumbnails on top need to be updated
        /// </summary>
        public event RoutedEventHandler SelectedIndexChanged
        {
            add
            {
                AddHandler(_selectedIndexChangedEvent, value);
            }

            remove
            {
                RemoveHandler(_selectedIndexChangedEvent, value);
            }
        }
        #endregion
        #endregion

        #region Selected Item / Selected Index
        /// <summary>
        /// Returns the currently selected item
        /// </summary>
        public UIElement SelectedItem
        {
            get
            {
                int i = SelectedIndex;

                if (i >= 0)
                    return Children[i];

                return null;
            }

            set
            {
                // IndexOf gives -1 for an element that is not a child, and the SelectedIndex
                // setter ignores that, so the selection stays unchanged.
                if (value != null)
                    SelectedIndex = Children.IndexOf(value);
            }
        }

        /// <summary>
        /// Gets / sets the index of the currently selected item
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                if (_selectedIndex >= 0 && _selectedIndex < Children.Count)
                    return _selectedIndex;

                return -1;
            }

            set
            {
                // Out-of-range values are ignored and raise no event.
                if (value >= 0 && value < Children.Count)
                {
                    _selectedIndex = value;
                    CenterSelectedIndex();

                    // If the child count has changed since the last positioning, the next arrange
                    // snaps the children to the centre first.
                    if (_lastChildrenCount != Children.Count)
                    {
                        _lastChildrenCount = Children.Count;
                        _doSetStartPosition = true;
                    }

                    InvalidateArrange();
                    RaiseEvent(new RoutedEventArgs(_selectedIndexChangedEvent, this));
                }

            }
        }

        /// <summary>
        /// Sets _startIndex so the selection sits mid-window, wrapping a negative start. With 20
        /// children, 9 visible and selection 2, the start is 2 - 4 = -2, which becomes 18, so the
        /// window runs 18, 19, 0 to 6 with 2 in fifth place. With fewer children than visible
        /// items, half the child count is used instead.
        /// </summary>
        private void CenterSelectedIndex()
        {
            if (Children.Count < NumberOfVisibleItems)
            {
                _startIndex = _selectedIndex - Children.Count / 2;
            }
            else
            {
                _startIndex = _selectedIndex - NumberOfVisibleItems / 2;
            }

            if (_startIndex < 0)
                _startIndex = Children.Count - Math.Abs(_startIndex);
        }

        //Picks an arbitrary position to start for initial zen harmony
        public void InitializeSelectedItem()
        {
            _selectedIndex = Children.Count / 2;
            _startIndex = _selectedIndex - NumberOfVisibleItems / 2;

            if (_startIndex < 0)
                _startIndex = 0;

            _lastChildrenCount = Children.Count;
            _doSetStartPosition = true;

            InvalidateArrange();
            RaiseEvent(new RoutedEventArgs(_selectedIndexChangedEvent, this));
        }

        /// <summary>
        /// Advances start and selection by one, wrapping past the end to 0, so selection 19 of 20
        /// becomes 0. During an animation an unforced call is dropped and only raises the speed-up.
        /// </summary>
        public void MoveLeft(bool moveEvenIfAnimationInProgress)
        {
            if(!_animating || moveEvenIfAnimationInProgress)
            {
                _startIndex++;

                if (_startIndex >= Children.Count)
                    _startIndex = 0;

                _selectedIndex++;
                if (_selectedIndex >= Children.Count)
                    _selectedIndex = 0;

                InvalidateArrange();
                RaiseEvent(new RoutedEventArgs(_selectedIndexChangedEvent, this));
            }
            else
            {
                StartSpeedUpAnimationTimer();
            }
        }

        /// <summary>
        /// Mirror of MoveLeft: both indexes step back by one and wrap from 0 to the last child.
        /// </summary>
        public void MoveRight(bool moveEvenIfAnimationInProgress)
        {
            if(!_animating || moveEvenIfAnimationInProgress)
            {
                _startIndex--;

                if (_startIndex < 0)
                    _startIndex = Children.Count - 1;

                _selectedIndex--;
                if (_selectedIndex < 0)
                    _selectedIndex = Children.Count - 1;

                InvalidateArrange();
                RaiseEvent(new RoutedEventArgs(_selectedIndexChangedEvent, this));
            }
            else
            {
                StartSpeedUpAnimationTimer();
            }
        }

        #endregion

        #region Layout
        /// <summary>
        /// Measures each child with unlimited space so it reports its natural size. The height is
        /// then overwritten with half the available height for every child, so under an infinite
        /// height it becomes infinite and falls back to 100. Under a finite constraint the panel
        /// claims all the available space.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Size s = new Size(0, 0);
            Size s2 = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            foreach (UIElement child in Children)
            {
                child.Measure(s2);
                s.Width += child.DesiredSize.Width;
                s.Height = Math.Max(s.Height, child.DesiredSize.Height);

                s.Height = availableSize.Height * 0.50;
            }

            if (double.IsInfinity(availableSize.Height) || double.IsInfinity(availableSize.Width))
            {
                if (double.IsInfinity(s.Height))
                {
                    s.Height = 100;
                }
                if (double.IsInfinity(s.Width))
                {
                    s.Width = 100;
                }
                return s;
            }
            else
            {
                return availableSize;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children == null || Children.Count == 0 || _selectedIndex < 0)
                return finalSize;

            // A changed child count, such as after adding or removing items, or a stale selection
            // resets the selection to the middle child and recentres the window.
            if (_lastChildrenCount != Children.Count || _selectedIndex >= Children.Count)
            {
                _doSetStartPosition = true;
                _selectedIndex = Children.Count / 2;
                CenterSelectedIndex();
            }

            _ourSize = finalSize;
            _totalChildWidth = 0;

            List<UIElement> childList = GetUIElementsForDisplay();

            // The outside neighbours go at the end of the list, so when they exist the last entry
            // is the after child.
            UIElement c = BeforeChild;
            if (c != null)
                childList.Add(c);

            UIElement a = AfterChild;
            if (a != null)
                childList.Add(a);

            foreach (UIElement child in childList)
            {
                // Gives each child a TransformGroup holding a ScaleTransform followed by a
                // TranslateTransform. AnimateTo casts them in that order, so an existing
                // TransformGroup must have the same shape. The origin (0, 0.5) scales from the
                // left edge about the vertical middle.
                if (!(child.RenderTransform is TransformGroup))
                {
                    child.RenderTransformOrigin = new Point(0, 0.5);
                    TransformGroup transformGroup = new TransformGroup();
                    child.RenderTransform = transformGroup;

                    transformGroup.Children.Add(new ScaleTransform());
                    transformGroup.Children.Add(new TranslateTransform());
                }

                // Every child is arranged at the panel origin at its own size; all placement comes
                // from the TranslateTransform.
                child.Arrange(new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height));
                _totalChildWidth += child.DesiredSize.Width;
                
            }

            AnimateAll(childList);

            return finalSize;
        }

        /// <summary>
        /// Returns the window starting at _startIndex and wrapping: 20 children, start 18 and 9
        /// visible give 18, 19, 0 to 6. With no more children than visible items, it returns all
        /// children rotated, so 5 children from start 3 give 3, 4, 0, 1, 2.
        /// </summary>
        private List<UIElement> GetUIElementsForDisplay()
        {
            List<UIElement> result = new List<UIElement>();

            if (_startIndex >= Children.Count)  //Can happen when you remove a bunch of items
                return result;

            if (NumberOfVisibleItems < Children.Count)
            {
                for (int i = _startIndex; i < _startIndex + NumberOfVisibleItems; i++)
                {
                    if (i < Children.Count)
                        result.Add(Children[i]);
                    else
                        result.Add(Children[i - Children.Count]);
                }
            }
            else
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    if (_startIndex + i < Children.Count)
                        result.Add(Children[_startIndex + i]);
                    else
                        result.Add(Children[_startIndex + i - Children.Count]);
                }
            }

            return result;
        }

        /// <summary>
        /// The child just before the window, wrapping to the last child; null when every child fits
        /// in the window.
        /// </summary>
        private UIElement BeforeChild
        {
            get
            {
                if (NumberOfVisibleItems < Children.Count)
                {
                    int i = _startIndex - 1;

                    if (i < 0)
                        i = Children.Count - 1;

                    return Children[i];
                }

                return null;
            }
        }

        private UIElement AfterChild
        {
            get
            {
                // The child just after the window, with wrapping: start 15 with 9 visible among 20
                // gives 24, which becomes child 4.
                if (NumberOfVisibleItems < Children.Count)
                {
                    int i = _startIndex + NumberOfVisibleItems;

                    if (i >= Children.Count)
                        i = _startIndex + NumberOfVisibleItems - Children.Count;

                    return Children[i];
                }

                return null;
            }
        }

        private void AnimateAll(List<UIElement> childList)
        {
            if (Children == null || Children.Count == 0)
                return;

            _animating = true;
            // Each child in the list takes one gap, and the remaining width is split into
            // NumberOfVisibleItems slots of gapForSingles.
            double freeWidth = _ourSize.Width - this.ItemGap * childList.Count;
            double gapForSingles = freeWidth / NumberOfVisibleItems;
            UIElement before = null;
            UIElement selected = null;
            UIElement after = null;
            double xPos = 0;
            double lastScaleX;

            // The selection's neighbours are found by wrapping around Children, independently of
            // the window.
            selected = Children[_selectedIndex];

            if (_selectedIndex > 0)
                before = Children[_selectedIndex - 1];
            else
                before = Children[Children.Count - 1];

            if (_selectedIndex >= Children.Count - 1)
                after = Children[0];
            else
                after = Children[_selectedIndex + 1];

            if (selected != null)
                lastScaleX = 0.5;
            else
                lastScaleX = 0;

            const double relativeBigSize = 3;
            double numUnits = 0;

            if (selected != null)
                numUnits += (relativeBigSize - 1);

            if (before == null)
                numUnits += lastScaleX * (relativeBigSize - 1);
            else if (after == null)
                numUnits += (relativeBigSize - 1) * (1 - lastScaleX);
            else
                numUnits += (relativeBigSize - 1);

            // With relativeBigSize 3 and lastScaleX 0.5, numUnits is 4. With 9 visible this gives
            // 18/13 ≈ 1.385 for both beforeScale and afterScale, 27/13 ≈ 2.077 for selectedScale,
            // and 9/13 ≈ 0.692 for normalScale.
            double beforeScale = (NumberOfVisibleItems * (1 + (relativeBigSize -1) * (1 - lastScaleX))) / (NumberOfVisibleItems + numUnits);
            double selectedScale = (relativeBigSize * NumberOfVisibleItems) / (NumberOfVisibleItems + numUnits );

            double afterScale = (NumberOfVisibleItems * (1 + (relativeBigSize - 1) * lastScaleX)) / (NumberOfVisibleItems + numUnits);
            // For a nine-item window with the selection in the middle, the relative scales sum to
            // 9: six of 9/13, two of 18/13 and one of 27/13 give 117/13. So the window spans the
            // nine slot widths that make up freeWidth.
            double normalScale = (NumberOfVisibleItems) / (NumberOfVisibleItems + numUnits);
            xPos = 0;
            if (Children.Count < NumberOfVisibleItems)
            {
                // Centres a short row by leaving half the empty slots on the left. 5 children in 9
                // slots leave 2 empty slots, and with gapForSingles 100 the row starts at 100 ×
                // 9/13 × 2 ≈ 138.5.
                double numEmpties = (NumberOfVisibleItems - Children.Count) / 2.0;
                xPos = gapForSingles * normalScale * numEmpties;
            }

            // With the default 125 and a speed-up of 0, 50 or 100, this is 125, 75 or 25 ms.
            double speedUpDuration = this.AnimationMilliseconds - this._speedUpAnimationMilliseconds;

            // Hides every child, so only the ones placed below are shown.
            foreach(UIElement child in this.Children)
            {
                child.Visibility = System.Windows.Visibility.Hidden;
            }


            #region Do set start position
            if (_doSetStartPosition)
            {
                double startPosX = _ourSize.Width / 2;
                double startPosY = _ourSize.Height / 2;

                foreach (UIElement child in childList)
                {
                    AnimateTo(child, 0, startPosX, startPosY - child.DesiredSize.Height / 2, 0.1, 0, false);
                }

                _doSetStartPosition = false;
                _lastChildrenCount = Children.Count;
            }
            #endregion

            foreach (UIElement child in childList)
            {
                child.Visibility = System.Windows.Visibility.Visible;

                double scale = normalScale;

                if (child == before)
                    scale = beforeScale;
                else if (child == selected)
                    scale = selectedScale;
                else if (child == after)
                    scale = afterScale;

                // Normalises each child to the gapForSingles slot width before applying its
                // relative scale, so items of any width take comparable space; a child with no
                // width yet keeps its relative scale.
                if (child.DesiredSize.Width > 0)
                    scale = scale * (gapForSingles / child.DesiredSize.Width);

                // A lone child is centred horizontally instead of placed at xPos.
                if (Children.Count == 1)
                    xPos = _ourSize.Width / 2 - selected.DesiredSize.Width * scale / 2;

                // Centring the unscaled box vertically still holds after scaling, because the
                // scale origin is the vertical middle. The last list entry carries the flag that
                // starts the completion timer.
                AnimateTo(child, 0, xPos, (_ourSize.Height - child.DesiredSize.Height) / 2, scale, speedUpDuration, (child == childList[childList.Count - 1]));

                xPos += child.DesiredSize.Width * scale;
                xPos += this.ItemGap;
            }

            {
                // The outside neighbours, placed in the loop above, are then snapped without
                // animation to just left of the panel and 500 past the row's end at normal scale,
                // where the next move starts from.
                UIElement beforeChild = BeforeChild;
                if (beforeChild != null)
                    AnimateTo(beforeChild, 0, -beforeChild.DesiredSize.Width, (_ourSize.Height - beforeChild.DesiredSize.Height) / 2, normalScale, 0, false);

                UIElement afterChild = AfterChild;
                if (afterChild != null)
                    AnimateTo(afterChild, 0, xPos + 500, (_ourSize.Height - afterChild.DesiredSize.Height) / 2, normalScale, 0, false);
            }
        }

        /// <summary>
        /// A duration of 0 first removes running animations, because an active animation holds its
        /// property over a local value; the values are then set directly, and the last flag clears
        /// _animating at once. Otherwise X, Y, ScaleX and ScaleY each animate from their current
        /// values, and the last child's ScaleY animation starts the completion timer.
        /// </summary>
        private void AnimateTo(UIElement child, double r, double x, double y, double s, double duration, bool isLast)
        {
            TransformGroup currentTransformGroup = (TransformGroup)child.RenderTransform;
            ScaleTransform scaleTransform = (ScaleTransform)currentTransformGroup.Children[0];
            TranslateTransform translateTransform = (TranslateTransform)currentTransformGroup.Children[1];

            if (duration == 0)
            {
                translateTransform.BeginAnimation(TranslateTransform.XProperty, null);
                translateTransform.BeginAnimation(TranslateTransform.YProperty, null);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

                translateTransform.X = x;
                translateTransform.Y = y;
                scaleTransform.ScaleX = s;
                scaleTransform.ScaleY = s;

                if (isLast == true)
                    _animating = false;
            }
            else
            {
                translateTransform.BeginAnimation(TranslateTransform.XProperty, MakeAnimation(x, duration));
                translateTransform.BeginAnimation(TranslateTransform.YProperty, MakeAnimation(y, duration));
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, MakeAnimation(s, duration));

                if (isLast == true)
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, MakeAnimation(s, duration, true));
                else
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, MakeAnimation(s, duration));
            }
        }

        private DoubleAnimation MakeAnimation(double to, double duration)
        {
            return MakeAnimation(to, duration, false);
        }

        private DoubleAnimation MakeAnimation(double to, double duration, bool isLastAnimation)
        {
            // With only a To value the animation starts from the current value. The acceleration
            // and deceleration ratios leave the middle 10 percent at constant speed.
            DoubleAnimation animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(duration));
            animation.AccelerationRatio = 0.2;
            animation.DecelerationRatio = 0.7;

            // Animations are not watched for completion. Instead a timer with the same duration,
            // whose handler the constructor attaches, clears _animating.
            if (isLastAnimation == true)
            {
                _animationCompletedTimer.Interval = duration;
                _animationCompletedTimer.Start();
            }

            return animation;
        }

        private void AnimationCompletedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stops itself so it fires once per started round of animations.
            _animationCompletedTimer.Stop();
            _animating = false;
        }
        #endregion

        #region Defaults
        /// <summary>
        /// Default values for the three dependency properties above.
        /// </summary>
        private class Defaults
        {
            public const int NumberOfVisibleItems = 9;
            public const int ItemGap = 5;
            public const int AnimationMilliseconds = 125;
        }
        #endregion
    }
}
