/*
 * Declares a MAUI content page whose constructor only loads its XAML layout.
 */
using WelveRio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace WelveRio;

public partial class SelectNotifyReasonPage : ContentPage
{
	public SelectNotifyReasonPage()
	{
		// Without this call, the markup is never applied and the page stays empty.
		InitializeComponent();
	}
}
