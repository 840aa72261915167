using System.ComponentModel;
using System.Globalization;

namespace WelveRio;

/// <summary>
/// Takes an image name given as text in XAML as it is.
/// </summary>
public class ImageTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => value as string;

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) => value as string;
}
