/*
 * Maps only a boxed true to Visible, and anything else, including null, to Collapsed. ConvertBack
 * returns true only for Visible, so Hidden reads back as false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SecurityChat.Client.Helpers;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility visibility && visibility == Visibility.Visible;
    }
}
