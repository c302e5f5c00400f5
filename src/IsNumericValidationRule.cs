/*
 * WPF validation rule that accepts a value only when its text parses as a double, using the
 * current culture's number format rather than the cultureInfo argument; null becomes the empty
 * string, which fails, and the failure carries the ValidationIsNumeric resource message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class IsNumericValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            string input = (value ?? string.Empty).ToString();
            if (!IsNumeric(input))
            {
                result = new ValidationResult(IsNumeric(input), Properties.Resources.ValidationIsNumeric);
            }
            return result;
        }

        public static bool IsNumeric(string input)
        {
            double tempDub;
            return Double.TryParse(input, out tempDub);
        }
    }
}
