using System;
using System.Globalization;

namespace GalveTor
{
    /// <summary>
    /// Simple Converter that will convert a bound datetime object into a string output
    /// If given a parameter string, will use that for format, otherwise uses default .tostring
    /// </summary>
    public class DateTimeStringConverter : ISimpleValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime)
            {
                DateTime datetime = (DateTime)value;

                if (parameter is String)
                {
                    // The string parameter is a DateTime format string applied with the current
                    // culture; the culture argument is not used.
                    return datetime.ToString((string)parameter);
                }
                else
                {
                    return datetime.ToString();
                }
            }
            else
            {
                // Values that are not DateTime, including null, become an empty string.
                return "";
            }
        }

        /// <summary>
        /// One-way only: converting back always throws NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
