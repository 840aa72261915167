/*
 * A two-way converter between a bool and bold font attributes. ProvideValue returns the instance
 * itself, so XAML can use it inline as a markup extension.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

/// <summary>
/// true → FontAttributes.Bold, otherwise None; usable as a markup extension.
/// </summary>
public class BooleanFontAttributeBoldConverter : IValueConverter, IMarkupExtension
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? FontAttributes.Bold : FontAttributes.None;

    /// <summary>
    /// True when Bold is among the flags, so Bold|Italic gives true; any value that is not
    /// FontAttributes gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is FontAttributes f && f.HasFlag(FontAttributes.Bold);

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
