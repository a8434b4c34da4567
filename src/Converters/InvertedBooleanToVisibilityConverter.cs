/*
 * WPF converter that shows an element for false and collapses it for true or any non-boolean
 * value.
 */
using System.Windows;
using System.Windows.Data;

namespace EvveVex.Converters;

public class InvertedBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool boolValue ? (boolValue ? Visibility.Collapsed : Visibility.Visible) : Visibility.Collapsed;

    /// <summary>
    /// Visible maps back to false, Hidden or Collapsed to true, and any non-Visibility value to
    /// false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility visibility ? visibility != Visibility.Visible : false;
}
