/*
 * Converts a bound FrameworkElement into a screen coordinate for one axis, so a popup can be
 * placed near that element. It finds the element's position inside the UserControl that FindParent
 * returns, converts that point to screen pixels, then divides by the control's DPI scale to get
 * device-independent units. It returns 0 if the input is not an element, the parameter is not a
 * string, no UserControl is found, or any step throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace JALRELIX.V2.Core.Converters;

public partial class PopupPositionConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is FrameworkElement element)
		{
			if (parameter is string axis /* e.g., "X" or "Y" */)
			{
				try
				{
					var userControl = FindParent<System.Windows.Controls.UserControl>(element);

					if (userControl == null)
						return 0;

					var relativePos = element.TranslatePoint(new Point(0, 0), userControl);
					var screenPos = userControl.PointToScreen(relativePos);

					// Handle DPI scaling
					DpiScale dpi = VisualTreeHelper.GetDpi(userControl);
					// Any axis string other than "X" takes the Y branch. Example: screen X 300 at
					// DPI scale 1.5 gives 300 / 1.5 + 10 = 210.
					return axis == "X" ? (screenPos.X / dpi.DpiScaleX) + 10 : (screenPos.Y / dpi.DpiScaleY) + 30;
				}
				catch (Exception) // If something goes wrong, fall back to default
				{
					return 0;
				}
			}
		}
		return 0;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		=> throw new NotImplementedException();
}
