/*
 * Provides a tappable checkbox made of an image and a label laid out side by side, with bindable
 * Checked, Text and Command properties. A tap on either child flips Checked. The Checked change
 * callback then swaps the image, raises CheckedChanged and runs Command. Type chooses between the
 * checkbox image pair and the plus/minus image pair, and SetImageSources keeps the shown image in
 * step.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace WelveRio.Controls;

public class CheckBox : StackLayout
{
    private const string _UNCHECKED_IMAGE = "checkbox_unchecked.png";
    private const string _CHECKED_IMAGE = "checkbox_checked.png";
    private const string _PLUS_IMAGE = "plus_unchecked.png";
    private const string _MINUS_IMAGE = "minus_checked.png";

    private readonly Image _image;
    private readonly Label _label;
    /// <summary>
    /// Defaults to CheckBox, the first enum member, so the plain checkbox images load unless Type
    /// is set.
    /// </summary>
    private CheckBox.CheckBoxType _type;
    /// <summary>
    /// These cached sources for the current Type are read by CheckedValueChanged each time Checked
    /// changes.
    /// </summary>
    private ImageSource _checkedImage;
    private ImageSource _uncheckedImage;

    public event EventHandler CheckedChanged;

    public CheckBox.CheckBoxType Type
    {
      get => _type;
      // Reloads both sources and refreshes the visible image, so Type can change after
      // construction.
      set
      {
        _type = value;
        SetImageSources();
      }
    }

    public ICommand Command
    {
      get => (ICommand) base.GetValue(CheckBox.CommandProperty);
      set => base.SetValue(CheckBox.CommandProperty, value);
    }

    /// <summary>
    /// Checked is nullable and two-way; a null value shows the unchecked image.
    /// </summary>
    public bool? Checked
    {
      get => (bool?) base.GetValue(CheckBox.CheckedProperty);
      set => base.SetValue(CheckBox.CheckedProperty, value);
    }

    public string Text
    {
      get => (string) base.GetValue(CheckBox.TextProperty);
      set => base.SetValue(CheckBox.TextProperty, value);
    }

    public enum CheckBoxType : byte
    {
        CheckBox,
        PlusMinus
    }

    public CheckBox()
    {
      this.Orientation = StackOrientation.Horizontal;
      this.BackgroundColor = Colors.Transparent;
      // This call runs before _image is assigned, so it only prepares the sources; the null check
      // in SetImageSources covers this case.
      this.SetImageSources();
      Image image = new Image()
      {
          Source = this._uncheckedImage
      };
      image.HeightRequest = 35.0;
      image.WidthRequest = 35.0;
      image.VerticalOptions = LayoutOptions.Center;
      this._image = image;
      TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
      // The same recognizer is added to both the image and the label, so tapping the text also
      // toggles the box.
      tapGestureRecognizer.Tapped += new EventHandler<TappedEventArgs>(this.TapGesture_Tapped);
      this._image.GestureRecognizers.Add(tapGestureRecognizer);
      this.Children.Add(this._image);
      Label label = new Label();
      label.VerticalOptions = LayoutOptions.Center;
      this._label = label;
      this._label.GestureRecognizers.Add(tapGestureRecognizer);
      this.Children.Add(this._label);
    }

    private void TapGesture_Tapped(object sender, EventArgs e)
    {
      // Taps are ignored while the control is disabled.
      if (!this.IsEnabled)
        return;
      bool? nullable = this.Checked;
      // True becomes false and false becomes true, but null stays null, so a tap has no effect
      // until Checked holds a value.
      this.Checked = nullable.HasValue ? new bool?(!nullable.GetValueOrDefault()) : new bool?();
    }

    private void SetImageSources()
    {
      this._checkedImage = ImageSource.FromFile(this.Type == CheckBox.CheckBoxType.PlusMinus ? _MINUS_IMAGE : _CHECKED_IMAGE);
      this._uncheckedImage = ImageSource.FromFile(this.Type == CheckBox.CheckBoxType.PlusMinus ? _PLUS_IMAGE : _UNCHECKED_IMAGE);
      if (this._image == null)
        return;
      bool? nullable = this.Checked;
      // GetValueOrDefault maps a null Checked to false, which shows the unchecked image.
      this._image.Source = nullable.GetValueOrDefault() ? this._checkedImage : this._uncheckedImage;
    }

    private static void CheckedValueChanged(
      BindableObject bindable,
      object oldValue,
      object newValue)
    {
      // A null new value returns here, leaving the image, CheckedChanged and Command untouched.
      if (!(bindable is CheckBox checkBox) || !(newValue is bool isChecked))
        return;
      Image image = checkBox._image;
      ImageSource source = !isChecked ? checkBox._uncheckedImage : checkBox._checkedImage;
      image.Source = source;
      // The event is raised before the command runs, and the command is always executed with a
      // null parameter.
      checkBox.CheckedChanged?.Invoke(checkBox, EventArgs.Empty);
      ICommand command = checkBox.Command;
      if (command == null)
        return;
      command.Execute(null);
    }

    private static void TextValueChanged(
      BindableObject bindable,
      object oldValue,
      object newValue)
    {
      // Setting Text to null keeps the label's previous text.
      if (!(bindable is CheckBox checkBox) || newValue == null)
        return;
      checkBox._label.Text = newValue.ToString();
    }

    /// <summary>
    /// Command has no change callback; it is read only when Checked changes.
    /// </summary>
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof (Command), typeof (ICommand), typeof (CheckBox), defaultBindingMode: BindingMode.OneWay);

    public static readonly BindableProperty CheckedProperty = BindableProperty.Create(nameof (Checked), typeof (bool?), typeof (CheckBox), defaultBindingMode: BindingMode.TwoWay, propertyChanged: new BindableProperty.BindingPropertyChangedDelegate(CheckBox.CheckedValueChanged));

    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof (Text), typeof (string), typeof (CheckBox), defaultBindingMode: BindingMode.TwoWay, propertyChanged: new BindableProperty.BindingPropertyChangedDelegate (CheckBox.TextValueChanged));
}
