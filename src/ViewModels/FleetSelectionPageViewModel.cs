/*
 * Drives the fleet selection step of driver login. Initialise must be called with the login code,
 * PIN and earlier login response before the commands are used, and it sets the cancel/skip caption
 * from the job allocation type. The login command requires a fleet code or rego, sends a fleet
 * login with the current GPS position through RestService, and then either continues the login or
 * shows a failure alert. Exceptions are reported to App Center Crashes and shown on the UI thread,
 * where IsBusy is also cleared.
 */
using Obdero.Client.Infrastructure.Services.Api.Runsheets.DTClasses;
using Microsoft.AppCenter.Crashes;
using System.Windows.Input;
using System.Net;
using Application = Microsoft.Maui.Controls.Application;
using System;
using System.ComponentModel;
using VELVATRO.DTO;
using Java.Net;
using System.Threading.Tasks;
using System.Net.Http;

namespace WelveRio.ViewModels;

public class FleetSelectionPageViewModel : BaseViewModel, INotifyPropertyChanged
{
    /// <summary>
    /// Bound to the fleet code or rego entry; OnLoginButtonClicked rejects a null or whitespace
    /// value.
    /// </summary>
    public string FleetCode { get; set; } = "";

    private readonly IDevice _mauiDevice;
    private string _driverFleetSelectionAction;
    private bool _showLinehaulHint;
    public string DriverFleetSelectionAction
    {
        get => _driverFleetSelectionAction;
        set => SetProperty(ref _driverFleetSelectionAction, value);
    }

    public bool ShowLinehaulHint
    {
        get => _showLinehaulHint;
        set => SetProperty(ref _showLinehaulHint, value);
    }
    public FleetSelectionPageViewModel(IDevice mauiDevice)
    {
        _mauiDevice = mauiDevice;
    }

    private string _loginCode = "";
    private string _loginPin = "";
    private DriverLoginResponse _response;
    /// <summary>
    /// Stores the first login's credentials and response so CheckFleetTaskAsync and the skip path
    /// can reuse them; response must not be null, because its allocation type is read here.
    /// </summary>
    public void Initialise(string loginCode, string loginPin, DriverLoginResponse response)
    {
        _loginCode = loginCode;
        _loginPin = loginPin;
        _response = response;

        _allocationType = response.DriverJobAllocationType;
        DriverFleetSelectionAction = SetDriverAllocation();
    }
    private ICommand _loginClickCommand;
    private ICommand _cancelOrSkipClickCommand;
    /// <summary>
    /// Defaults to FleetSelect, so before Initialise runs the cancel/skip command returns to the
    /// login page.
    /// </summary>
    private JobAllocationType _allocationType = JobAllocationType.FleetSelect;

    public ICommand LoginClickCommand
    {
        get
        {
            return _loginClickCommand ??= new Microsoft.Maui.Controls.Command(OnLoginButtonClicked);
        }
    }

    public ICommand CancelOrSkipClickCommand
    {
        get
        {
            return _cancelOrSkipClickCommand ??= new Microsoft.Maui.Controls.Command(async () =>
            {
                // FleetSelect drivers return to the login page on cancel; for other allocation
                // types the earlier response is used to complete login without a fleet.
                if (_allocationType == JobAllocationType.FleetSelect)
                {
                    App.ShowLoginPage();
                }
                else
                {
                    IsBusy = true;
                    await HelperFunctions.HandleSuccessfullLoginAsync(_response, _loginCode, _loginPin);
                }
            });
        }
    }

    /// <summary>
    /// async void command handler; exceptions are caught here because the Command does not observe
    /// them.
    /// </summary>
    private async void OnLoginButtonClicked()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(FleetCode))
            {
                await Application.Current.MainPage.DisplayAlert("Login Error", "Fleet Or Rego Required", "OK");
                return;
            }

            // Cleared on the UI thread by the failure handlers below.
            IsBusy = true;

            await CheckFleetTaskAsync();
        }
        catch (Exception ex)
        {
            HandleLoginException(ex);
        }
    }

    private void HandleLoginException(Exception ex)
    {
        Crashes.TrackError(ex, HelperFunctions.CrashesExtra("FleetSelectionPageViewModel.OnLoginButtonClicked"));
    }

    private async Task CheckFleetTaskAsync()
    {
        try
        {
            // Builds the message body with -1 for each argument and attaches the current GPS
            // position before sending.
            var loginMessage = RestService.GeneratePUDMessageBody(-1, -1, -1);
            loginMessage.GpsPos = await GpsUpdater.Instance.CurrentPositionAsync();
            var rest = RestService.Instance;
            var response = await rest.LoginFleetAsync(_loginCode, _loginPin, FleetCode, loginMessage);
            // Read straight after the call so a null response can be reported using the last HTTP
            // status name.
            var loginResponseCode = rest.LastResponseStatus.ToString();
            if (response != null)
            {
                await HandleLoginResponseAsync(response);
            }
            else
            {
                DisplayLoginRestFailure(loginResponseCode);
            }
        }
        catch (System.Net.Http.HttpRequestException htex)
        {
            // Caught before WebException and the general case because it may wrap a WebException,
            // which HandleHttpRequestExceptionOnLogin unwraps.
            HandleHttpRequestExceptionOnLogin(htex);
        }
        catch (WebException wex)
        {
            HandleWebExceptionOnLogin(wex);
        }
        catch (Exception ex)
        {
            HandleGeneralExceptionOnLogin(ex);
        }
    }

    private void HandleHttpRequestExceptionOnLogin(System.Net.Http.HttpRequestException htex)
    {
        // Only an inner exception whose exact type is WebException is unwrapped; a subclass or a
        // missing inner exception goes to the general handler along with the HTTP message.
        if (!ReferenceEquals(htex.InnerException?.GetType(), typeof(WebException)))
        {
            HandleGeneralExceptionOnLogin(htex, htex.Message);
        }
        else
        {
            HandleWebExceptionOnLogin((WebException) htex.InnerException!);
        }
    }

        private void HandleWebExceptionOnLogin(WebException wex)
        {
            // Wraps the WebException so the tracked error carries a login-specific message, with
            // the status and network state added as extra properties.
            var ex = new Exception("WebException on Driver Login", wex);
            var extra = HelperFunctions.CrashesExtra("LoginPageViewModel.LoginTask");
            extra.Add("Message", wex.Message);
            extra.Add("Status", wex.Status.ToString());
            extra.Add("IsNetworkConnected", _mauiDevice.IsNetworkConnected ? "True" : "False");
            Crashes.TrackError(ex, extra);

            var httpMessage = $"Network Exception: " + wex.Message;

            // Alerts must run on the UI thread, so IsBusy is cleared and the alert shown inside a
            // dispatched action.
            Application.Current.Dispatcher.Dispatch(async () =>
            {
                IsBusy = false;
                await Application.Current.MainPage.DisplayAlert("Login Failure", httpMessage, "OK");
            });
        }

        /// <summary>
        /// Reports UnknownHostException with the network state; any other exception is tracked,
        /// with the HTTP message when one is passed, and shown, and IsBusy is cleared.
        /// </summary>
        private void HandleGeneralExceptionOnLogin(Exception ex, string httpExMessage = "")
        {
            var extra = HelperFunctions.CrashesExtra("FleetSelectionPageViewModel.LoginTask");
            // Uses an exact type check; the alert says "No network connection" when the device
            // reports no network, and otherwise shows the exception message.
            if (ex.GetType() == typeof(UnknownHostException))
            {
                var isConnected = _mauiDevice.IsNetworkConnected;

                extra.Add("IsNetworkConnected", isConnected ? "True" : "False");

                var uhe = (UnknownHostException)ex;

                Crashes.TrackError(uhe, extra);

                Application.Current.Dispatcher.Dispatch(async () =>
                {
                    IsBusy = false;
                    var message = isConnected ? "Network Exception: " + uhe.Message : "No network connection";
                    await Application.Current.MainPage.DisplayAlert("Login Failure", message, "OK");
                });                
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(httpExMessage))
                    extra.Add("HttpMessage", httpExMessage);
                Crashes.TrackError(ex, extra);
                DisplayLoginRestFailure(ex.Message);
            }
        }
    private async Task HandleLoginResponseAsync(DriverLoginResponse response)
    {
        // A FleetID of -999 and a MobilityDeviceId of -2 are checked first, and each shows its own
        // failure reason; any other response counts as success.
        if (response.FleetID == -999)
        {
            DisplayLoginFailure("Fleet Code Or Rego Not Found");
        }
        else if (response.MobilityDeviceId == -2)
        {
            DisplayLoginFailure("Not enough free licenses.");
        }
        else
        {
            await HelperFunctions.HandleSuccessfullLoginAsync(response, _loginCode, _loginPin);
        }
    }

    private void DisplayLoginFailure(string reason)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            IsBusy = false;
            await Application.Current.MainPage.DisplayAlert("Login Failure", "Reason:" + reason, "OK");
        });
    }

    /// <summary>
    /// Shows whatever reason text it is given: a status name from CheckFleetTaskAsync or an
    /// exception message.
    /// </summary>
    private void DisplayLoginRestFailure(string loginResponseCode)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            IsBusy = false;
            await Application.Current.MainPage.DisplayAlert("Login Failure", "Reason:" + loginResponseCode, "OK");
        });
    }

    /// <summary>
    /// Returns the cancel/skip caption: Active or Manifest allocations get "Skip" and turn on the
    /// linehaul hint, while others get "Cancel" and leave the hint unchanged.
    /// </summary>
    private string SetDriverAllocation()
    {
        if (_allocationType == JobAllocationType.Active || _allocationType == JobAllocationType.Manifest)
        {
            ShowLinehaulHint = true;
            return "Skip";
        }

        return "Cancel";
    }

}
