using System.Globalization;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

/// <summary>
/// bool ↔ !bool (null counts as false); usable as a markup extension, {jd:NegateBooleanConverter}.
/// </summary>
public class NegateBooleanConverter : IValueConverter, IMarkupExtension
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value as bool? ?? false);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value as bool? ?? false);

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
