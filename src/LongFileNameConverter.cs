using System;
using System.Windows.Data;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Shortens a long file path by replacing its middle part with an ellipsis.
	/// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LongFileNameConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Static and overwritten by any binding that passes a parameter, so one binding's length
        /// carries over to every later use that passes none.
        /// </summary>
        public static int MaxLength = 60;

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string filePath = value as string;
            if (!string.IsNullOrEmpty(filePath))
            {
                int maxLength;
                if (parameter != null && int.TryParse(parameter.ToString(), out maxLength))
                {
                    MaxLength = maxLength;
                }

                if (filePath.Length > MaxLength)
                {
                    // Each end keeps MaxLength/2 - 2 characters around " ... "; at 60 that is 28 +
                    // 5 + 28 = 61 characters.
                    int shortLength = (MaxLength / 2) - 2;
                    return filePath.Substring(0, shortLength) + " ... " + filePath.Substring(filePath.Length - shortLength, shortLength);
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
        #endregion
    }
}
