/*
 * WPF converter that collapses an element when its bound value is null or an empty string and
 * shows it for anything else.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvveVex.Converters;

public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null) return Visibility.Collapsed;
        // A whitespace-only string is not empty, so it stays visible.
        if (value is string str) return string.IsNullOrEmpty(str) ? Visibility.Collapsed : Visibility.Visible;
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
