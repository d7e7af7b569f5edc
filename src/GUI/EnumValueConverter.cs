/*
 * One-way WPF converter that shows an enum value as the text of its EnumDisplayAttribute, and
 * falls back to ToString for non-enums, members without the attribute, or lookup errors.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace SmarTTY.GUI
{
	public class EnumValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return null;
			if (value.GetType().IsEnum)
				try
				{
					// A combined flags value or an undefined number has no field of that name, so
					// fi is null and the ToString fallback applies.
					var fi = value.GetType().GetField(value.ToString());
					var display = fi?.GetCustomAttributes(typeof(EnumDisplayAttribute), false)?.FirstOrDefault() as EnumDisplayAttribute;
					if (display != null)
						return display.Value;
				}
				catch { }
			return value.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
