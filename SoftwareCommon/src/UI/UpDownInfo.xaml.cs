using System;
using System.Windows;
using System.Windows.Controls;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// A number box with a header, a unit and buttons that step the value by IncrementValue. The value is
    /// kept between Minimum and Maximum and binds two-way by default.
    /// </summary>
    public partial class UpDownInfo : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(UpDownInfo),
                                        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(UpDownInfo), new PropertyMetadata(0.0, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(UpDownInfo), new PropertyMetadata(100.0, OnLimitChanged));

        public static readonly DependencyProperty IncrementValueProperty =
            DependencyProperty.Register(nameof(IncrementValue), typeof(double), typeof(UpDownInfo), new PropertyMetadata(1.0));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(string), typeof(UpDownInfo));

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register(nameof(Unit), typeof(string), typeof(UpDownInfo));

        public UpDownInfo()
        {
            InitializeComponent();
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double IncrementValue
        {
            get => (double)GetValue(IncrementValueProperty);
            set => SetValue(IncrementValueProperty, value);
        }

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var control = (UpDownInfo)d;
            return Math.Max(control.Minimum, Math.Min(control.Maximum, (double)baseValue));
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private void IncreaseClick(object sender, RoutedEventArgs e)
        {
            Value += IncrementValue;
        }

        private void DecreaseClick(object sender, RoutedEventArgs e)
        {
            Value -= IncrementValue;
        }
    }
}
