using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Disc2Device.Controls
{
    public class PlaybackPosToThumbMarginConverter : IValueConverter
    {
        /// <summary>
        /// Converts PlaybackPos value to a new Thickness Object for the thumb button, so the middle of the button is below the requested timecode position.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                // Shifts the thumb left by the value, capped at 25: a value of 10 gives a left
                // margin of -10, and 40 gives -25.
                return new Thickness(Math.Max(-1 * (double)value, -25), 0, 0, 0);
            }

            // Non-double input, including null, gives a zero margin.
            return new Thickness(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
