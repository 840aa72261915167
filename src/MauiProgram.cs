/*
 * Builds the MAUI application: registers the App root and the toolkit, barcode scanning, image
 * loading and local notification plugins, maps font files to aliases, then lets Startup add
 * services before Build creates the app.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Controls.Hosting;
using CommunityToolkit.Maui;
using BarcodeScanning;
using FFImageLoading.Maui;
using Plugin.LocalNotification;
namespace WelveRio;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseBarcodeScanning()
            .UseFFImageLoading()
            .UseLocalNotification()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that styles and XAML use as the font family
                // name.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("faRegular.otf", "FontAwesomeRegular");
                fonts.AddFont("faSolid.otf", "FontAwesomeSolid");
                fonts.AddFont("Flaticon.ttf", "Flaticon");
                
            });
        Startup.ConfigureServices(builder);


        return builder.Build();
    }
}
