/*
 * Turns a boolean into an inverted WPF visibility, where true collapses and false, null or any
 * non-bool value shows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RdpMAN.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool booleanValue && booleanValue ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Collapsed maps back to true, so Hidden and Visible both give false.
        return value is Visibility visibility && visibility == Visibility.Collapsed;
    }
}
