using System.Globalization;

namespace WelveRio;

/// <summary>
/// Gives the tapped item of an ItemTapped event, for EventToCommandBehavior.EventArgsConverter.
/// </summary>
public class ItemTappedEventArgsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as ItemTappedEventArgs)?.Item;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
