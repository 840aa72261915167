using System.Globalization;
using System.Text.RegularExpressions;

namespace WelveRio.Controls;

/// <summary>
/// An entry that takes only a number: digits and group separators, a decimal separator when
/// AllowDecimalValues, a leading minus when AllowNegativeValues. Other text is refused.
/// </summary>
public class NumericEntry : Entry
{
    public bool AllowDecimalValues { get; set; }

    public bool AllowNegativeValues { get; set; }

    public NumericEntry()
    {
        Keyboard = Keyboard.Numeric;
        TextChanged += OnTextChanged;
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.NewTextValue) || IsNumber(e.NewTextValue))
            return;
        Text = e.OldTextValue;
    }

    private bool IsNumber(string text)
    {
        var format = NumberFormatInfo.CurrentInfo;
        var pattern = (AllowNegativeValues ? "^-?" : "^") + $@"[\d{Regex.Escape(format.NumberGroupSeparator)}]*"
            + (AllowDecimalValues ? $@"({Regex.Escape(format.NumberDecimalSeparator)}\d*)?$" : "$");
        return Regex.IsMatch(text, pattern);
    }
}
