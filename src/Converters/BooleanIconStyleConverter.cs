using System.Globalization;
using Microsoft.Maui.Controls.Xaml;
using WelveRio.Resources;

namespace WelveRio;

/// <summary>
/// true → the green tick icon style; false → the empty tick box (UseEmptyTickBox) or the minus
/// square. Usable as a markup extension.
/// </summary>
public class BooleanIconStyleConverter : IValueConverter, IMarkupExtension
{
    public bool UseEmptyTickBox { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? AppResources.GreenTickIcon : UseEmptyTickBox ? AppResources.EmptyTickBox : AppResources.MinusSquare;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
