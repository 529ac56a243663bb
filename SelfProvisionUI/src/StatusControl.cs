/*
 * Draws a single Ellipse as its content and redraws it through Show whenever Color or Blink
 * changes. It also draws once in the constructor, because default values raise no change callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace SelfProvisionUI
{
    /// <summary>
    /// A status light: a circle in its Color (Off is grey) that pulses while Blink is set.
    /// </summary>
    public class StatusControl : UserControl
    {
        public enum Colors
        {
            Off,
            Red,
            Yellow,
            Green,
            Blue,
            Cyan,
        }

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color",
            typeof(Colors), typeof(StatusControl), new PropertyMetadata(Colors.Off, (d, e) => ((StatusControl)d).Show()));

        public static readonly DependencyProperty BlinkProperty = DependencyProperty.Register("Blink",
            typeof(bool), typeof(StatusControl), new PropertyMetadata(false, (d, e) => ((StatusControl)d).Show()));

        readonly Ellipse light = new Ellipse { Stroke = Brushes.DimGray };

        public StatusControl()
        {
            Content = light;
            Show();
        }

        public Colors Color
        {
            get { return (Colors)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public bool Blink
        {
            get { return (bool)GetValue(BlinkProperty); }
            set { SetValue(BlinkProperty, value); }
        }

        void Show()
        {
            // BrushConverter turns the enum's name into the brush of that name, so Red gives
            // Brushes.Red; Off alone maps to LightGray.
            light.Fill = Color == Colors.Off ? Brushes.LightGray : (Brush)new BrushConverter().ConvertFromString(Color.ToString());
            // Blinking fades opacity from 1 to 0.2 in half a second and back again, a one-second
            // cycle that repeats forever. Passing null removes any running animation, so opacity
            // returns to its base value.
            light.BeginAnimation(OpacityProperty, Blink
                ? new DoubleAnimation(1, 0.2, TimeSpan.FromSeconds(0.5)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }
    }
}
