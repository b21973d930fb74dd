/*
 * Builds a Thickness whose left and top values come from a comma-separated converter parameter,
 * when the bound value is a double.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace JALRELIX.V2.Core.Converters;

public class SvgMarginConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is double width)
		{
			// The values are parsed with the invariant culture, so "0.5,2" gives Thickness(0.5, 2,
			// 0, 0), and any values after the second are ignored.
			var parameters = (parameter as string)?.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			if (parameters is not null)
			{
				var left = parameters[0];
				var top = parameters[1];
				return new Thickness(left, top, 0, 0);
			}
		}

		// A non-double value or a null parameter gives an all-zero Thickness.
		return default(Thickness);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		=> throw new NotImplementedException();
}
