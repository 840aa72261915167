using Jaix.Client.Infrastructure;
using CommunityToolkit.Maui.Views;
using JWA.DTO;
using Microsoft.Maui.Controls;
using Color = System.Drawing.Color;
using WelveRio.UIClasses;

namespace WelveRio
{
    public partial class JobViewCell : ContentView
    {
    }
}
