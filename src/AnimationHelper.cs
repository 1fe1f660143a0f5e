/*
 * Bounces an element's Margin onto a target. A first ThicknessAnimation carries it past the target
 * by a step. Each Completed handler then starts a shorter swing back across the target, with half
 * the step and the opposite sign, four times in all, and attaches the caller's handler to the last
 * swing. The element, target, direction and counters live in fields that each call resets, and the
 * Grid and Image overloads share the same counters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MultiMediaCenter
{
	public class AnimationHelper
	{
        private System.EventHandler _postEvent;
        private Thickness _thickness;
        private bool _up;
        private Grid _grid;
        private Image _image;
        private int _repeatCount;
        private double _step;
        private double _millisecs;
        public void AnimateThicknessBounce(Image image, Thickness from, Thickness to, bool up, EventHandler postEvent)
        {
            // Swings after the first shrink in offset and in time: offsets 20, then -10, 5, -2.5
            // and 1.25, with durations 160, 128, 102.4 and 81.92 ms, because each Completed
            // handler scales _millisecs by 0.8 before using it.
            _repeatCount = 4;
            _step = 20;
            _millisecs = 200;

            _image = image;

            _thickness = to;
            _up = up;
            _postEvent = postEvent;

            ThicknessAnimation thickAnim = new ThicknessAnimation(from, GetThickness(_step), TimeSpan.FromSeconds(0.5));

            thickAnim.Completed += ImageRepeatCompleted;
            thickAnim.DecelerationRatio = 0.7;
            _image.BeginAnimation(Image.MarginProperty, thickAnim);
        }

        public void AnimateThicknessBounce(Grid grid, Thickness from, Thickness to, bool up, EventHandler postEvent)
        {
            _repeatCount = 4;
            _step = 20;
            _millisecs = 200;
            _grid = grid;
            _thickness = to;
            _up = up;
            _postEvent = postEvent;

            ThicknessAnimation thickAnim = new ThicknessAnimation(from, GetThickness(_step), TimeSpan.FromSeconds(0.3));
            thickAnim.Completed += RepeatCompleted;
            thickAnim.DecelerationRatio = 0.7;
            _grid.BeginAnimation(Grid.MarginProperty, thickAnim);
        }

        /// <summary>
        /// Shifts the target's Top by number and its Bottom by the opposite amount, so Top plus
        /// Bottom stays fixed. With _up a positive number moves the element up: Top 100 and number
        /// 20 give Top 80 and Bottom plus 20.
        /// </summary>
        private Thickness GetThickness(double number)
        {
            if(_up)
                return new Thickness(_thickness.Left, _thickness.Top - number, _thickness.Right, _thickness.Bottom + number);
            return new Thickness(_thickness.Left, _thickness.Top + number, _thickness.Right, _thickness.Bottom - number);
        }

        private void RepeatCompleted(object sender, EventArgs e)
        {

            if (_repeatCount >= 1)
            {
                _millisecs *= 0.8;
                _repeatCount--;
                _step /= 2;
                _step *= -1;

                // Has no From value, so each swing starts wherever the previous one stopped.
                ThicknessAnimation thickAnim = new ThicknessAnimation(GetThickness(_step), TimeSpan.FromMilliseconds(_millisecs));
                thickAnim.Completed += RepeatCompleted;

                // The caller's handler is attached only to the fourth and last swing, so it fires
                // once when the bounce ends; it is attached before BeginAnimation makes the clock.
                // The last swing still ends 1.25 off the target, not exactly on it.
                if (_repeatCount == 0 && _postEvent != null)
                    thickAnim.Completed += _postEvent;
                _grid.BeginAnimation(Grid.MarginProperty, thickAnim);
            }
        }

        private void ImageRepeatCompleted(object sender, EventArgs e)
        {

            // Runs the same chain as RepeatCompleted but on _image. Once _repeatCount reaches 0,
            // the next completion starts nothing, which ends the chain.
            if (_repeatCount >= 1)
            {
                _millisecs *= 0.8;
                _repeatCount--;
                _step /= 2;
                _step *= -1;

                ThicknessAnimation thickAnim = new ThicknessAnimation(GetThickness(_step), TimeSpan.FromMilliseconds(_millisecs));
                thickAnim.Completed += ImageRepeatCompleted;

                if (_repeatCount == 0 && _postEvent != null)
                    thickAnim.Completed += _postEvent;
                _image.BeginAnimation(Grid.MarginProperty, thickAnim);
            }
        }
	}
}
