/*
 * Polls the always-on location permission every half second while the page is shown. Once the
 * status differs from the one seen on appearing and the app is in the foreground, it runs the
 * constructor's callback if the permission was granted, or forces a logout otherwise. Each
 * appearance takes a number, and leaving the page bumps it so older loops stop.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CheckPermissionsPage : ContentPage
{
    private readonly Func<Task> _permissionGrantedAction;
    private PermissionStatus _previousPermission;
    private int _appearanceId;
    
    public CheckPermissionsPage(Func<Task> permissionGrantedAction)
    {
        _permissionGrantedAction = permissionGrantedAction;
        InitializeComponent();
    }
    
    protected override async void OnAppearing()
    {
        // A later appearance or a disappearance changes _appearanceId, so this call notices it is
        // stale and returns without acting.
        var appearanceId = ++_appearanceId;
        var gpsPermission = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
        if (appearanceId != _appearanceId)
        {
            return;
        }
        _previousPermission = gpsPermission;
        
        while ((gpsPermission == _previousPermission || App.AppInBackground) && appearanceId == _appearanceId)
        {
            await Task.Delay(500);

            // Once the status has changed it is not read again, and the loop only waits for the
            // app to leave the background.
            if (gpsPermission == _previousPermission)
            {
                gpsPermission = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            }
        }

        if (appearanceId != _appearanceId)
        {
            return;
        }

        if (gpsPermission == PermissionStatus.Granted)
        {
            // A null callback is treated as an already completed task.
            await (_permissionGrantedAction?.Invoke() ?? Task.CompletedTask);
        }
        else
        {
            await App.ForcedLogoutAsync(App.ForcedLogoutReason.MissingLocationPermission);
        }
    }

    protected override void OnDisappearing()
    {
        _previousPermission = PermissionStatus.Unknown;
        _appearanceId++;
        base.OnDisappearing();
    }

    protected async void CancelButtonClicked(object sender, EventArgs e)
    {
        await App.NavigationPopAsync();
    }
}
