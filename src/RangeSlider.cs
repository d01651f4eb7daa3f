using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GalbeLor.Client
{
    /// <summary>
    /// The two-thumb trim slider of the range page: one slider for the first frame and one for the
    /// last. The lower thumb cannot pass the upper one and the upper cannot pass the lower, and a
    /// moved thumb reports its value through SigSetRangeValue.
    /// </summary>
    public class RangeSlider : StackPanel
    {
        public delegate void RangeValueHandler(double value);

        public event RangeValueHandler SigSetRangeValue;

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RangeSlider), new PropertyMetadata(100.0));
        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(nameof(LowerValue), typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0));
        public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register(nameof(UpperValue), typeof(double), typeof(RangeSlider), new PropertyMetadata(100.0));

        private readonly Slider lowerSlider = new Slider();
        private readonly Slider upperSlider = new Slider();

        public RangeSlider()
        {
            lowerSlider.SetBinding(Slider.MinimumProperty, new Binding { Source = this, Path = new PropertyPath(MinimumProperty) });
            lowerSlider.SetBinding(Slider.MaximumProperty, new Binding { Source = this, Path = new PropertyPath(UpperValueProperty) });
            lowerSlider.SetBinding(Slider.ValueProperty, new Binding { Source = this, Path = new PropertyPath(LowerValueProperty), Mode = BindingMode.TwoWay });
            upperSlider.SetBinding(Slider.MinimumProperty, new Binding { Source = this, Path = new PropertyPath(LowerValueProperty) });
            upperSlider.SetBinding(Slider.MaximumProperty, new Binding { Source = this, Path = new PropertyPath(MaximumProperty) });
            upperSlider.SetBinding(Slider.ValueProperty, new Binding { Source = this, Path = new PropertyPath(UpperValueProperty), Mode = BindingMode.TwoWay });
            lowerSlider.ValueChanged += (sender, e) => SigSetRangeValue?.Invoke(e.NewValue);
            upperSlider.ValueChanged += (sender, e) => SigSetRangeValue?.Invoke(e.NewValue);
            Children.Add(lowerSlider);
            Children.Add(upperSlider);
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double UpperValue
        {
            get { return (double)GetValue(UpperValueProperty); }
            set { SetValue(UpperValueProperty, value); }
        }
    }
}
