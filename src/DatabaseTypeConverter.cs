/*
 * Converts between DatabaseType values and their full display names for WPF bindings, using
 * ConnectionFile.DatabaseTypeFullnames one way and DatabaseTypeFullnamesReverseLookup the other.
 * It handles a single value or, when the target is IEnumerable, a sequence. Sequence entries
 * without a mapping are dropped. A single value without a mapping becomes null or
 * DatabaseType.Unknown. Any other input, or any exception, returns the value unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
	[ComVisible(false)]
	public class DatabaseTypeConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return value;

			try
			{
				string convertedValue = null;

				if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<DatabaseType>)
				{
					var dtl = (IEnumerable<DatabaseType>) value;
					// Where stores each match in the captured convertedValue and Select reads it
					// straight after for the same element; ToArray runs the two together one
					// element at a time.
					return dtl.Where(dt => ConnectionFile.DatabaseTypeFullnames.TryGetValue(dt, out convertedValue)).Select(dt => convertedValue).ToArray();
				}
				else if (value is DatabaseType)
				{
					ConnectionFile.DatabaseTypeFullnames.TryGetValue((DatabaseType)value, out convertedValue);
					return convertedValue;
				}
			}
			catch { }

			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return value;

			try
			{
				if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<string>)
				{
					var dbt = DatabaseType.Unknown;
					var dtnl = (IEnumerable<string>) value;
					// Null names are looked up as empty strings, and dbt carries each match from
					// Where to Select for the same element.
					return dtnl.Where(dts => ConnectionFile.DatabaseTypeFullnamesReverseLookup.TryGetValue((dts ?? string.Empty), out dbt)).Select(dts => dbt).ToArray();
				}
				else if (value is string)
				{
					DatabaseType dbt;
					if (ConnectionFile.DatabaseTypeFullnamesReverseLookup.TryGetValue((value == null ? string.Empty : value.ToString()), out dbt))
						return dbt;
					else
						return DatabaseType.Unknown;
				}
			}
			catch { }

			return value;
		}

		#endregion
	}
}
