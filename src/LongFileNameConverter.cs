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
        /// The length used by a binding that passes no parameter; a parameter applies to its own
        /// binding only.
        /// </summary>
        public static int MaxLength = 60;

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string filePath = value as string;
            if (!string.IsNullOrEmpty(filePath))
            {
                int maxLength;
                if (parameter == null || !int.TryParse(parameter.ToString(), out maxLength))
                {
                    maxLength = MaxLength;
                }

                if (filePath.Length > maxLength)
                {
                    // Each end keeps maxLength/2 - 2 characters around " ... "; at 60 that is 28 +
                    // 5 + 28 = 61 characters.
                    int shortLength = (maxLength / 2) - 2;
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
