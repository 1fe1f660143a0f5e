/*
 * WPF panel that places its children on a circle and animates them when the selection rotates.
 * Child order sets position: ArrangeSpread gives child 0 the attached Angle 270 and spaces the
 * rest evenly. Because Angle affects parent arrange, setting it brings on an ArrangeOverride that
 * animates each child's translate, scale and opacity toward its new angle. The move methods rotate
 * the Children collection. Requests that arrive during an animation are queued, and anim_Completed
 * replays them or else raises NavigationCompleted. ArrangeOverride and the up/down moves cast
 * children to Grid and read an Image as that Grid's first child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MultiMediaCenter
{
    public class RadialPanel : Panel
    {
        /// <summary>
        /// Holds the angle each child was last arranged at, which becomes the start of its arc
        /// animation on the next move.
        /// </summary>
        private Dictionary<UIElement, double> _oldAngles = new Dictionary<UIElement, double>();
        /// <summary>
        /// Stays false for the first arrange and for direct jumps, so children slide straight to
        /// their targets. Each arrange sets it back to true, so later single moves follow the arc.
        /// </summary>
        private bool _followAnimationPath = false;
        /// <summary>
        /// Tells MakePathAnimationPath which way to step around the circle.
        /// </summary>
        private Direction _direction = Direction.Right;
        private Duration _animationSpeed = TimeSpan.FromSeconds(0.4);
        /// <summary>
        /// Set when an arrange starts animating and cleared only by anim_Completed. While set,
        /// moves are queued and arrange passes are skipped.
        /// </summary>
        private bool _isAnimating = false;
        /// <summary>
        /// Requests made during an animation; run first-in first-out when it completes.
        /// </summary>
        Queue<char> _moves = new Queue<char>();


        public event EventHandler NavigationCompleted;

        public double ElementWidth { get; set; }
        public double ElementHeight { get; set; }


        // The Angle attached property
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.RegisterAttached("Angle", typeof(double), typeof(RadialPanel), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsParentArrange));


        // Angle property getter
        public static double GetAngle(DependencyObject obj)
        {
            return (double)obj.GetValue(AngleProperty);
        }

        // Angle property setter
        public static void SetAngle(DependencyObject obj, double value)
        {
            obj.SetValue(AngleProperty, value);
        }

        public void MoveLeft()
        {
            // With fewer than two children there is nothing to rotate.
            if (Children.Count < 2)
                return;

            if (_isAnimating)
            {
                _moves.Enqueue('L');
                return;
            }
            _direction = Direction.Left;
            // Moving the first child to the end gives every child the index, and so the angle, of
            // the one before it. Each child's angle therefore drops by one step.
            var child = Children[0];
            Children.RemoveAt(0);
            Children.Add(child);
            ArrangeSpread();
        }

        public void MoveDirectlyToSelectedElement(UIElement image)
        {
            // Jumps are dropped, not queued, while an animation runs.
            if (_isAnimating)
                return;

            _followAnimationPath = false;
            // Layout runs later, not inside MoveRight, so _isAnimating stays false and all these
            // rotations run before one arrange pass. That pass animates straight to the final
            // spread.
            while ((((SelectedChild as Grid).Children[0] as Image) != image))
            {
                MoveRight();
            }
        }

        public void MoveUp()
        {
            // With 4 children midPoint is 2, spread at 90 degrees (top). With 5 it is 2, at 54
            // degrees. The only case that fails the bounds check is zero children.
            int midPoint = Children.Count / 2;
            if (midPoint < Children.Count)
            {
                if (_isAnimating)
                {
                    _moves.Enqueue('U');
                    return;
                }
                MoveDirectlyToSelectedElement(((Children[midPoint] as Grid).Children[0] as Image));
            }
        }

        public void MoveDown()
        {
            int midPoint = Children.Count / 2;
            // With an odd count the index moves one past the middle: 5 children give index 3, at
            // 126 degrees. With 4 it stays 2, the same target as MoveUp. A single child gives
            // index 1, which is out of range, so nothing happens.
            if (Children.Count % 2 != 0)
                midPoint++;
            if (midPoint < Children.Count)
            {
                if (_isAnimating)
                {
                    _moves.Enqueue('D');
                    return;
                }
                MoveDirectlyToSelectedElement(((Children[midPoint] as Grid).Children[0] as Image));
            }
        }

        public void MoveRight()
        {
            if (Children.Count < 2)
                return;

            if (_isAnimating)
            {
                _moves.Enqueue('R');
                return;
            }
            _direction = Direction.Right;
            var child = Children[Children.Count - 1];
            Children.RemoveAt(Children.Count - 1);
            Children.Insert(0, child);
            ArrangeSpread();
        }

        // Provide a measurement for the layout system
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement element in InternalChildren)
            {
                // Every child is measured at the fixed ElementWidth by ElementHeight, and the
                // panel claims all the space it is offered.
                element.Measure(new Size(ElementWidth, ElementHeight));
            }
            return availableSize;
        }


        // Perform the layout
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Skipped while animating, so layout passes during a move do not restart animations;
            // cleared by anim_Completed. With no children no animation would clear it, so the
            // pass is skipped.
            if (!_isAnimating && InternalChildren.Count > 0)
            {
                _isAnimating = true;
                // The circle radius is a third of the smaller side; for example, 900 by 600 gives
                // 200.
                double radius = Math.Min(finalSize.Width, finalSize.Height) / 3.0;
                TransformGroup group = null;
                TranslateTransform translate = null;
                ScaleTransform scaleTransform = null;
                foreach (UIElement element in InternalChildren)
                {
                    // Calculate the new position
                    Grid grid = element as Grid;
                    double angle = GetAngle(element);
                    group = (element.RenderTransform as TransformGroup);
                    if (group == null)
                    {
                        group = new TransformGroup();
                        element.RenderTransformOrigin = new Point(0.0, 0.0);
                        group.Children.Add(new TranslateTransform());
                        element.RenderTransform = group;
                    }

                    translate = (group.Children[0] as TranslateTransform);
                    // Angles are in degrees. Y is negated because screen Y grows downward, so 90
                    // degrees is above the centre and 270 below it.
                    Point position = new Point(
                        Math.Cos((angle) * Math.PI / 180.0) * radius,
                        -Math.Sin((angle) * Math.PI / 180.0) * radius);

                    position.X += finalSize.Width / 2.0;
                    position.Y += finalSize.Height / 2.0;

                    Image image = (grid.Children[0] as Image);
                    // Arrange and Position each child element
                    element.Arrange(new Rect(0.0, 0.0, element.DesiredSize.Width, element.DesiredSize.Height));
                    // For example, 900 by 600 at angle 270 gives position (450, 500). Taking half
                    // the radius gives x 350 and y 400. X then shifts left by half the Grid's
                    // width scaled by GetSize, which is 1 at 270.
                    double x = position.X - (radius / 2d);
                    double y = position.Y - (radius / 2d);
                    x -= grid.Width * GetSize(angle) / 2d;
                    if (_followAnimationPath)
                    {

                        // The first time a child follows the arc, its start angle is taken as 0.
                        if (!_oldAngles.ContainsKey(element))
                        {
                            _oldAngles.Add(element, 0);
                        }
                        PathGeometry animationPath = MakePathAnimationPath(_oldAngles[element], angle, radius, ((finalSize.Width / 2d) - (radius / 2d)) - (grid.Width * GetSize(angle) / 2d), (finalSize.Height / 2d) - (radius / 2d));
                        DoubleAnimationUsingPath myDblAnimation = new DoubleAnimationUsingPath();
                        myDblAnimation.PathGeometry = animationPath;
                        myDblAnimation.Duration = _animationSpeed;
                        myDblAnimation.Source = PathAnimationSource.X;
                        // X and Y each read one coordinate from the same arc, so the child moves
                        // along it.
                        myDblAnimation.IsCumulative = true;

                        DoubleAnimationUsingPath myDblAnimation2 = new DoubleAnimationUsingPath();
                        myDblAnimation2.PathGeometry = animationPath;
                        myDblAnimation2.Duration = _animationSpeed;
                        myDblAnimation2.Source = PathAnimationSource.Y;
                        myDblAnimation2.IsCumulative = true;
                        translate.BeginAnimation(TranslateTransform.XProperty, myDblAnimation);
                        translate.BeginAnimation(TranslateTransform.YProperty, myDblAnimation2);
                    }
                    else
                    {
                        // Compose hands off from the current animated value, so a move that
                        // interrupts another continues smoothly from where the child is.
                        translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, _animationSpeed), HandoffBehavior.Compose);
                        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, _animationSpeed), HandoffBehavior.Compose);
                    }
                    _oldAngles[element] = angle;
                    // The scale transform sits on the inner Image and is created once per image.
                    if (!(image.RenderTransform is ScaleTransform))
                    {
                        image.RenderTransform = new ScaleTransform();
                    }

                    scaleTransform = (image.RenderTransform as ScaleTransform);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(GetSize(angle), _animationSpeed), HandoffBehavior.Compose);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(GetSize(angle), _animationSpeed), HandoffBehavior.Compose);
                    image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    DoubleAnimation anim = new DoubleAnimation(GetOpacity(element, angle), _animationSpeed);
                    // Every animation uses the same duration, so only the last child's opacity
                    // animation reports completion. That completion stands for the whole move.
                    if (element == Children[Children.Count - 1])
                    {
                        anim.Completed += new EventHandler(anim_Completed);
                    }
                    element.BeginAnimation(Image.OpacityProperty, anim);
                }
                _followAnimationPath = true;
            }
            return finalSize;
        }

        /// <summary>
        /// Runs the next queued move, or raises NavigationCompleted when none remain.
        /// </summary>
        void anim_Completed(object sender, EventArgs e)
        {
            // The flag is cleared before a queued move is replayed, so the replayed move runs
            // instead of being queued again. Each completion replays one move, and that move's own
            // animation pulls the next one.
            _isAnimating = false;
            if (_moves.Count > 0)
            {
                switch (_moves.Dequeue())
                {
                    case 'L':
                        MoveLeft(); break;
                    case 'R':
                        MoveRight(); break;
                    case 'U':
                        MoveUp(); break;
                    case 'D':
                        MoveDown(); break;
                }
            }
            else
            {
                this.NavigationCompleted?.Invoke(this, new EventArgs());
            }
        }

        public bool HasPendingNavigationRequests
        {
            get
            {
                // True while queued moves are still waiting to be replayed.
                return _moves.Count > 0;
            }
        }

        private enum Direction
        {
            Left,
            Right
        }

        /// <summary>
        /// Builds a path of points one degree apart from oldAngle toward newAngle in the current
        /// _direction, wrapping at 0 and 360. For example, old 270 and new 342 moving right steps
        /// through 271 to 341 and then ends exactly at 342. The first stepped point replaces the
        /// start point. Freezing lets both the X and the Y animation share the geometry.
        /// </summary>
        private PathGeometry MakePathAnimationPath(double oldAngle, double newAngle, double childRadius, double addWidth, double addHeight)
        {
            bool first = true;

            PathGeometry animationPath = new PathGeometry();
            PathFigure pFigure = new PathFigure();
            Point position = new Point(0, 0);
            pFigure.StartPoint = new Point(
                                 Math.Cos((oldAngle) * Math.PI / 180.0) * childRadius + addWidth,
                                 (-Math.Sin((oldAngle) * Math.PI / 180.0) * childRadius) + addHeight);
            while (Math.Abs(oldAngle - newAngle) > 1)
            {
                if (_direction == Direction.Right)
                {
                    oldAngle += 1;
                }
                else
                {
                    oldAngle -= 1;
                }
                if (oldAngle >= 360)
                {
                    oldAngle -= 360;
                }
                if (oldAngle < 0)
                {
                    oldAngle += 360;
                }
                position = new Point(
                                 Math.Cos((oldAngle) * Math.PI / 180.0) * childRadius + addWidth,
                                 (-Math.Sin((oldAngle) * Math.PI / 180.0) * childRadius) + addHeight);

                if (first)
                {
                    pFigure.StartPoint = position;
                    first = false;
                }
                else
                {
                    pFigure.Segments.Add(new LineSegment(position, false /* IsStroked */ ));
                }
            }

            position = new Point(
    Math.Cos((newAngle) * Math.PI / 180.0) * childRadius + addWidth,
    (-Math.Sin((newAngle) * Math.PI / 180.0) * childRadius) + addHeight);

            pFigure.Segments.Add(new LineSegment(position, false /* IsStroked */ ));

            animationPath.Figures.Add(pFigure);
            animationPath.Freeze();
            return animationPath;
        }

        private double GetDistanceFrom270(double angle)
        {
            // Returns the angle's distance around the circle from 270 degrees. For example, 270
            // gives 0, 0 and 360 both give 90, and 90 gives the maximum of 180.
            if (angle >= 90 && angle <= 270)
            {
                return 270d - angle;
            }
            else if (angle > 270)
            {
                return angle - 270d;
            }
            return angle + 90d;
        }
        private double GetSize(double angle)
        {
            // Gives 1 at 270 (bottom), about 0.667 at 0, and 0.333 at 90 (top).
            return (270d - GetDistanceFrom270(angle)) / 270d;
        }

        private double GetOpacity(UIElement element, double angle)
        {
            if (angle == 270d)
            {
                return 1;
            }
            else
            {
                // Gives 0.502 at 90 and 1.002 at 0. The special case makes 270 exactly 1, where
                // the formula would give 1.502.
                return (270d - GetDistanceFrom270(angle)) / 180d + 0.002d;
            }
        }

        public UIElement SelectedChild
        {
            get
            {
                if (Children.Count == 0)
                    return null;
                // The first child is the one ArrangeSpread puts at 270 degrees, bottom centre at
                // full size.
                return Children[0];
            }
        }

        public void ArrangeSpread()
        {
            if (Children.Count > 0)
            {
                // For example, 4 children get 270, 360, 90 and 180. Only values above 360 wrap, so
                // 360 itself is kept, and GetDistanceFrom270 treats it like 0.
                double incrementBy = 360.0 / Children.Count;
                double angle = 270d;
                foreach (UIElement element in Children)
                {
                    SetAngle(element, angle);
                    angle += incrementBy;
                    if (angle > 360)
                    {
                        angle -= 360;
                    }
                }
            }
        }
    }
}
