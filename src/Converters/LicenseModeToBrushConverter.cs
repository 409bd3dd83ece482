/*
 * Maps a license mode to a solid brush for WPF bindings. Pro, Trial, Free and Expired each get
 * their own color, any other mode value gets the same color as Free, and a non-mode input gets the
 * shared gray brush. Only one-way binding is supported, because converting back throws.
 */
using System.Windows.Data;
using System.Windows.Media;
using ServiceCredentials.Models;

namespace ServiceCredentials.Converters;

public class LicenseModeToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        if (value is LicenseInfo.LicenseMode mode)
        {
            // A new brush is built on each call, so no two bound elements share a mode brush
            // instance.
            return mode switch
            {
                LicenseInfo.LicenseMode.Pro => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078d7")!),
                LicenseInfo.LicenseMode.Trial => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff8c00")!),
                LicenseInfo.LicenseMode.Free => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6c757d")!),
                LicenseInfo.LicenseMode.Expired => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545")!),
                _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6c757d")!)
            };
        }
        
        // Reached for null or any value that is not a license mode.
        return Brushes.Gray;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        throw new NotImplementedException();
    }
}
