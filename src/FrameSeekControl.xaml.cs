/*
 * Frame slider control that reports integer frame positions to subscribers. While the slider is
 * being dragged, each value change is reported, and releasing the left mouse button reports the
 * position once more, so clicks and drag ends are covered too. Subscribers register through the
 * add and remove methods, which update a shared multicast delegate without locks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading;

namespace App.Detection
{
    public partial class FrameSeekControl : UserControl
    {
        /// <summary>
        /// Set between drag start and drag completion, and it gates value-change reports, so Value
        /// changes made outside a drag are not reported through that path.
        /// </summary>
        private bool isDragging = false;

        /// <summary>
        /// Retry loop: it combines the handler with a snapshot and stores the result only if the
        /// field still holds that snapshot. If another thread changed the field, CompareExchange
        /// returns the newer value and the loop retries with it.
        /// </summary>
        public void AddPositionChangedHandler(FramePositionHandler handler)
        {
            FramePositionHandler current = positionChanged;
            FramePositionHandler expected;
            do
            {
                expected = current;
                FramePositionHandler combined = ((FramePositionHandler)Delegate.Combine(expected, handler));
                current = Interlocked.CompareExchange<FramePositionHandler>(ref positionChanged, combined, expected);
            } while (current != expected);
        }

        public void RemovePositionChangedHandler(FramePositionHandler handler)
        {
            FramePositionHandler current = positionChanged;
            FramePositionHandler expected;
            do
            {
                expected = current;
                FramePositionHandler remaining = ((FramePositionHandler)Delegate.Remove(expected, handler));
                current = Interlocked.CompareExchange<FramePositionHandler>(ref positionChanged, remaining, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Starts as an empty delegate, so invoking it with no subscribers does nothing.
        /// </summary>
        private FramePositionHandler positionChanged = delegate (int position) { };

        public FrameSeekControl()
        {
            this.InitializeComponent();
        }

        public Slider FrameSlider { get { return this.PositionSlider; } }
        public Image VideoImage { get { return this.FrameImage; } }
        public Image MaskImage { get { return this.ThumbnailImage; } }
        public Canvas BrushCanvas { get { return this.SelectionCanvas; } }

        private void OnPositionSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.isDragging && this.PositionSlider.IsEnabled)
            {
                this.RaisePositionChanged();
            }
        }

        private void RaisePositionChanged()
        {
            // The slider value is truncated, e.g. 12.7 becomes frame 12.
            int position = (int)this.PositionSlider.Value;
            FramePositionHandler handler = this.positionChanged;
            handler?.Invoke(position);
        }

        private void OnPositionSliderDragStarted(object sender, DragStartedEventArgs e)
        {
            this.isDragging = true;
        }
        private void OnPositionSliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            this.isDragging = false;
        }

        private void OnPositionSliderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.RaisePositionChanged();
        }

        public delegate void FramePositionHandler(int position);
    }
}
