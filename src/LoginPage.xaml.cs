/*
 * Builds the login page from its XAML, then binds it to a view model taken from the service
 * container.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;
using WelveRio.ViewModels;
namespace WelveRio;

public partial class LoginPage : ContentPage
{
	public LoginPage(IServiceProvider serviceProvider)
	{
		InitializeComponent();

		// Throws when no LoginPageViewModel is registered with the provider.
		BindingContext = serviceProvider.GetRequiredService<LoginPageViewModel>();
	}
}
