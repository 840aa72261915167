using System.Globalization;

namespace WelveRio;

/// <summary>
/// int? ↔ double, for a Stepper's Value; null shows as 0.
/// </summary>
public class DoubleNullableIntConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is int i ? (double)i : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double d ? (int)Math.Round(d) : null;
}
