/*
 * Wraps a RangeSlider in a user control that exposes Minimum, Maximum, LowerValue and UpperValue
 * as dependency properties and binds the inner slider to them, so callers set and read the range
 * on the panel. Thumb drags flow back through two-way bindings, and integer range notifications
 * reach subscribers through RangeChanged.
 */
using App;
using GalbeLor.Client;
using OpenCvSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace App.Detection
{
    /// <summary>
    /// Interaction logic for CustomFaceRectControl.xaml
    /// </summary>
    public partial class RangeSliderPanel : UserControl
    {
        /// <summary>
        /// Starts with an empty delegate, so the event has a target before any handler is added;
        /// the Add and Remove methods below only wrap += and -=.
        /// </summary>
        public event RangeChangedHandler RangeChanged = delegate { };
        public delegate void RangeChangedHandler(int index);

        public void AddRangeChanged(RangeChangedHandler handler) { RangeChanged += handler; }
        public void RemoveRangeChanged(RangeChangedHandler handler) { RangeChanged -= handler; }

        public RangeSliderPanel()
        {
            InitializeComponent();
            // The trim slider's thumbs follow this panel's range and report back into it.
            Slider.SetBinding(RangeSlider.MinimumProperty, new Binding { Source = this, Path = new PropertyPath(MinimumProperty) });
            Slider.SetBinding(RangeSlider.MaximumProperty, new Binding { Source = this, Path = new PropertyPath(MaximumProperty) });
            // Only the two thumb values are two-way; the bounds flow one way from the panel to the
            // slider, so the slider cannot change the panel's range.
            Slider.SetBinding(RangeSlider.LowerValueProperty, new Binding { Source = this, Path = new PropertyPath(LowerValueProperty), Mode = BindingMode.TwoWay });
            Slider.SetBinding(RangeSlider.UpperValueProperty, new Binding { Source = this, Path = new PropertyPath(UpperValueProperty), Mode = BindingMode.TwoWay });
        }
        private void SliderObj_SigSetRangeValue(double value)
        {
            // The value is truncated toward zero before it is reported, so 42.9 and 42.1 both
            // arrive as 42.
            RangeChanged?.Invoke((int)value);
        }
        public double Minimum
        {
            set => this.SetValue(MinimumProperty, value);
            get => (double)this.GetValue(MinimumProperty);
        }
        public double Maximum
        {
            set => this.SetValue(MaximumProperty, value);
            get => (double)this.GetValue(MaximumProperty);
        }

        public double LowerValue
        {
            set => this.SetValue(LowerValueProperty, value);
            get => (double)this.GetValue(LowerValueProperty);
        }
        public double UpperValue
        {
            set => this.SetValue(UpperValueProperty, value);
            get => (double)this.GetValue(UpperValueProperty);
        }

        /// <summary>
        /// The registered names come from StringTable; the CLR properties above read and write
        /// through GetValue and SetValue, so bindings and wrappers share one stored value.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(StringTable.GetString480(), typeof(double), typeof(RangeSliderPanel), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(StringTable.GetString481(), typeof(double), typeof(RangeSliderPanel), new PropertyMetadata(100.0));

        /// <summary>
        /// With these defaults a new panel shows a 20 to 85 selection inside a 0 to 100 range.
        /// </summary>
        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(StringTable.GetString482(), typeof(double), typeof(RangeSliderPanel), new PropertyMetadata(20.0));
        public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register(StringTable.GetString483(), typeof(double), typeof(RangeSliderPanel), new PropertyMetadata(85.0));
    }
}
