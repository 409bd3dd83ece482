/*
 * Returns true when a bound service type equals the enum value named by the binding parameter. A
 * null value or parameter, a non-enum value, or a parameter that is not a valid value all give
 * false.
 */
using System.Windows.Data;
using ServiceCredentials.Models;

namespace ServiceCredentials.Converters;

public class ServiceTypeEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        if (value == null || parameter == null)
            return false;

        if (value is TargetService.ServiceType serviceType)
        {
            // This overload is case-sensitive and also accepts a numeric string such as "1".
            if (Enum.TryParse<TargetService.ServiceType>(parameter.ToString(), out var parsedType))
            {
                return serviceType == parsedType;
            }
        }

        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        throw new NotImplementedException();
    }
}
