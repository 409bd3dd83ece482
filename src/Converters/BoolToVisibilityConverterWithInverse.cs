/*
 * Turns a bool into Visible or Collapsed for WPF bindings and back, flipping the result when the
 * binding parameter reads "inverse" in any letter case; a non-bool input counts as false.
 */
using System.Windows;
using System.Windows.Data;

namespace ServiceCredentials.Converters;

public class BoolToVisibilityConverterWithInverse : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        var boolValue = value is bool && (bool)value;

        if (parameter?.ToString()?.ToLower() == "inverse")
        {
            boolValue = !boolValue;
        }

        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        // Both Hidden and Collapsed map to false here, as does any non-Visibility input.
        var visibilityValue = value is Visibility && (Visibility)value == Visibility.Visible;

        if (parameter?.ToString()?.ToLower() == "inverse")
        {
            visibilityValue = !visibilityValue;
        }

        return visibilityValue;
    }
}
