using System;
using System.Globalization;
using System.Windows.Data;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Lets a slider, whose value is a double, show and set a TimeSpan of the playback controller:
    /// the TimeSpan is given as seconds and seconds are turned back into a TimeSpan.
    /// </summary>
    public class TimeSpanToSecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).TotalSeconds;
            }

            return 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                return TimeSpan.FromSeconds((double)value);
            }

            return TimeSpan.Zero;
        }
    }
}
