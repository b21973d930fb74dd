using System.Windows;
using System.Windows.Media;

namespace JALRELIX.V2.Core.Converters;

public partial class PopupPositionConverter
{
	/// <summary>
	/// Walks up the visual tree to the nearest parent of type T.
	/// </summary>
	private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
	{
		DependencyObject? parent = VisualTreeHelper.GetParent(child);
		while (parent is not null && parent is not T)
		{
			parent = VisualTreeHelper.GetParent(parent);
		}
		return parent as T;
	}
}
