using System.Globalization;

namespace WelveRio;

/// <summary>
/// int? ↔ string; the ConverterParameter is the number format (e.g. "N0"). Blank or unreadable
/// text gives null.
/// </summary>
public class FormattedNullableIntConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i ? i.ToString(parameter as string, culture) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => int.TryParse(value as string, NumberStyles.Number, culture, out int i) ? i : null;
}
