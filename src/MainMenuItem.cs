/*
 * Bindable view model for one main menu entry. Its title comes from the MenuItem's display string.
 */
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelveRio.Misc;

namespace WelveRio;

internal class MainMenuItem : BaseNotifyPropertyChanged
{
	/// <summary>
	/// In dark theme, black fills in the icon text are replaced with white.
	/// </summary>
	private static readonly Dictionary<string, string> _darkIconReplaceStringMap = new()
	{
		{ "fill: rgb(0,0,0);", "fill: rgb(255,255,255);" },
	};

	/// <summary>
	/// Empty, so icons are shown unchanged in light theme.
	/// </summary>
	private static readonly Dictionary<string, string> _lightIconReplaceStringMap = new();

	public MainMenuItem(MenuItem menuItem)
	{
		this.Id = menuItem;
		Title = menuItem.ToDisplayString();
	}

	public MenuItem Id { get; }

	public string Title { get; }

	public Type? TargetType { get; set; }

	public string? IconSource { get; set; }

	public bool IsToggle { get; set; }

	private bool _toggledOn;

	public bool ToggledOn
	{
		get => _toggledOn;
		set => base.SetProperty(ref _toggledOn, value);
	}

	private bool _isSelected;

	public bool IsSelected
	{
		get => _isSelected;
		// Also raises a change for SelectedFontAttributes so bound text turns bold or plain.
		set => base.SetProperty(ref _isSelected, value, nameof(IsSelected), nameof(SelectedFontAttributes));
	}

	/// <summary>
	/// Reevaluated on each read, so the map follows the current platform theme.
	/// </summary>
	public Dictionary<string, string> IconReplaceStringMap => Application.Current!.PlatformAppTheme == AppTheme.Dark ? _darkIconReplaceStringMap : _lightIconReplaceStringMap;

	public FontAttributes SelectedFontAttributes => _isSelected ? FontAttributes.Bold : FontAttributes.None;

	/// <summary>
	/// Returned as text ("1" or "0.3") for binding; IsEnabled raises a change for it.
	/// </summary>
	public string DisabledOpacity => _isEnabled ? "1" : "0.3";

	private bool _isEnabled = true;

	public bool IsEnabled
	{
		get => _isEnabled;
		set => base.SetProperty(ref _isEnabled, value, nameof(IsEnabled), nameof(DisabledOpacity));
	}
}
