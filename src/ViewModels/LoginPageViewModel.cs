/*
 * Drives the driver login screen by checking the entered code and pin, then optionally logging in
 * to an ERP authentication service, then logging the device in through RestService. The ERP step
 * runs only when the current API version meets the APIVersion21_20 threshold and an ERP URL is set
 * up; the device login runs only if that step succeeded or was skipped. DeviceUrlLoginTaskAsync
 * stores the server reply in _response, checks location permission, and then
 * HandleLoginResponseAsync maps the reply's fields either to an alert or to the success handler.
 * IsBusy is set once validation passes, and it is reset on the UI thread both by every failure
 * alert and by LoginClickedAsync's finally block.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Obdero.Client.Infrastructure.Services.Authentication;
using Obdero.Client.Infrastructure.Wrapper;
using VELVATRO.DTO;
using MvvmHelpers.Commands;
using Newtonsoft.Json;
using Java.Net;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace WelveRio.ViewModels
{
    public class LoginPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept so that the authentication service, IDevice and AboutPage are resolved only when
        /// they are needed, not at construction.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IServices _services;
        /// <summary>
        /// Written by DeviceUrlLoginTaskAsync and read by HandleLoginResponseAsync, including when
        /// that method later runs as the callback from CheckPermissionsPage, so it must be assigned
        /// before either path reaches it.
        /// </summary>
        private DriverLoginResponse _response;
        /// <summary>
        /// Bound from the page; starting empty means IsValidLogin rejects it until the user types a
        /// value.
        /// </summary>
        public string LoginCode { get; set; } = string.Empty;
        public string LoginPin { get; set; } = string.Empty;

        public LoginPageViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _services = serviceProvider.GetRequiredService<IServices>();
        }

        private ICommand _loginClickCommand;
        public ICommand LoginClickCommand
        {
            get
            {
                return _loginClickCommand ??= new AsyncCommand(LoginClickedAsync);
            }
        }

        private ICommand _aboutCommand;
        public ICommand AboutCommand
        {
            get
            {
                // The command can execute only while IsBusy is false.
                return _aboutCommand ??= new AsyncCommand(() => App.NavigationPushAsync(_serviceProvider.GetRequiredService<AboutPage>()), _ => !IsBusy);
            }
        }

        public ImageSource AboutIcon { get; } = HelperFunctions.GenerateFontImageByGlyph("\uF19E", null, "IconFont");

        private bool IsValidLogin()
        {
            // The pin is checked before the code, so with both blank only "Pin Required" is shown.
            // The literal text "Pin" or "Code" is rejected in the same way as blank input. The
            // alert is not awaited, so false is returned while it is still on screen.
            if (string.IsNullOrWhiteSpace(LoginPin) || LoginPin == "Pin")
            {
                Application.Current.MainPage.DisplayAlert("Login Error", "Pin Required", "OK");
                return false;
            }

            if (string.IsNullOrWhiteSpace(LoginCode) || LoginCode == "Code")
            {
                Application.Current.MainPage.DisplayAlert("Login Error", "Code Required", "OK");
                return false;
            }

            return true;
        }

        private async Task LoginClickedAsync()
        {
            // Starts as true so that on API versions below the threshold the ERP step is skipped
            // and the device login still runs.
            bool erpLoginSucceeded = true;
            try
            {
                if (!IsValidLogin())
                    return;

                // Set only after validation, so a rejected code or pin never shows the busy state.
                IsBusy = true;

                await HelperFunctions.CheckGooglePlayServices();

                if (Database.Instance.CurrentAPIVersionIsAtLeast(Database.APIVersion21_20))
                {
                    if (Database.Instance.IsErpURLSetup)
                        erpLoginSucceeded = await ErpLoginTaskAsync();
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Login Error", $"Some setup details are missing.{Environment.NewLine}{Environment.NewLine}Please use the About page to setup the destination URL again or contact Obdero if the issue persists.", "OK");
                        erpLoginSucceeded = false;
                    }
                }

                // A failed ERP login has already shown its own alert through the handlers, so the
                // device login is skipped here.
                if (erpLoginSucceeded)
                    await DeviceUrlLoginTaskAsync();
            }
            catch (Exception ex)
            {
                // Exceptions that reach this point are only tracked and show no alert; the finally
                // block below still clears IsBusy.
                HandleLoginException(ex);
            }
            finally
            {
                // Because the devices tend to go to sleep before a response is returned, 
                // we will need the IsBusy state to be reset here.
                Application.Current.Dispatcher.Dispatch(() =>
                {
                    IsBusy = false;
                });
            }
        }

        private async Task DeviceUrlLoginTaskAsync()
        {
            try
            {
                var pudBody = RestService.GeneratePUDMessageBody();

                pudBody.GpsPos = await GpsUpdater.Instance.CurrentPositionAsync();
                var restService = RestService.Instance;

                // The stored auth token is cleared before the new login request is sent.
                Database.ClearAuthToken();

                _response = await restService.LoginDriverAsync(LoginCode, LoginPin, pudBody);
                // Read straight after the call and used only for the failure message when no
                // response object comes back.
                var loginResponseCode = restService.LastResponseStatus.ToString();
                
                if (_response != null)
                {
                    // Background (always) location permission is required before the response is
                    // acted on.
                    var checkPermissionsStatusResult = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    
                    // If location permission not granted, request permissions.
                    if (checkPermissionsStatusResult != PermissionStatus.Granted)
                    {
                        var requestLocationPermissionResult = await _services.RequestLocationPermissionsAsync();

                        // There are three outcomes. ShowPermissionsPage pushes a page that is
                        // given HandleLoginResponseAsync as its callback, and the local status
                        // stays not granted, so the response is not handled a second time below.
                        // Any other non-granted result forces a logout. Granted marks the status
                        // so the check below goes ahead.
                        if (requestLocationPermissionResult == HelperFunctions.CheckPermissionsStatusResult.ShowPermissionsPage)
                        {
                            await Application.Current.Dispatcher.DispatchAsync(() => App.NavigationPushAsync(new CheckPermissionsPage(HandleLoginResponseAsync)));
                        }
                        else if (requestLocationPermissionResult != HelperFunctions.CheckPermissionsStatusResult.Granted)
                        {
                            await App.ForcedLogoutAsync(App.ForcedLogoutReason.MissingLocationPermission);
                        }
                        else
                        {
                            checkPermissionsStatusResult = PermissionStatus.Granted;
                        }
                    }
                    
                    if (checkPermissionsStatusResult == PermissionStatus.Granted)
                    {
                        await HandleLoginResponseAsync();
                    }
                }
                else
                {
                    DisplayLoginRestFailure(loginResponseCode);
                }
            }
            catch (HttpRequestException hrex)
            {
                HandleHttpRequestExceptionOnLogin(hrex);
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

        private async Task<bool> ErpLoginTaskAsync()
        {
            IResult erpLoginResult = null;
            try
            {
                var authenticationService = _serviceProvider.GetRequiredService<IAuthenticationService>();
                erpLoginResult = await authenticationService.LoginAsync(LoginCode, LoginPin, 100);

                // A failed result is turned into an exception so the shared handlers produce the
                // alert and the crash report. A 400 status goes through the HTTP handler, which
                // has no inner exception here and so falls through to the general handler with its
                // message. Any other status builds a WebException but sends it straight to the
                // general handler, not the web handler.
                if (erpLoginResult.HasSucceeded == false)
                {
                    Exception ex;
                    if ((int)erpLoginResult.StatusCode == 400)
                    {
                        ex = new HttpRequestException(String.Join(',', erpLoginResult.Errors));
                        HandleHttpRequestExceptionOnLogin((HttpRequestException)ex);
                    }
                    else
                    {
                        ex = new WebException(String.Join(',', erpLoginResult.Errors));
                        HandleGeneralExceptionOnLogin(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleGeneralExceptionOnLogin(ex);
            }

            // Returns false both when LoginAsync threw, leaving the result null, and when it
            // reported failure.
            return (erpLoginResult?.HasSucceeded ?? false);
        }

        private void HandleHttpRequestExceptionOnLogin(HttpRequestException htex)
        {
            // This is an exact type comparison, so an inner exception of a type derived from
            // WebException goes to the general handler instead.
            if (htex.InnerException != null && htex.InnerException.GetType() == typeof(WebException))
            {
                HandleWebExceptionOnLogin((WebException)htex.InnerException);
            }
            else
            {
                HandleGeneralExceptionOnLogin(htex, htex.Message);
            }
        }

        private void HandleWebExceptionOnLogin(WebException wex)
        {
            // The original exception is wrapped so the crash report carries a fixed title, with
            // the message, the status and the network state added as extra data.
            var trackingEx = new Exception("WebException on Driver Login", wex);
            var crashesExtraData = HelperFunctions.CrashesExtra($"LoginPageViewModel.LoginTask");
            crashesExtraData.Add("Message", wex.Message);
            crashesExtraData.Add("Status", wex.Status.ToString());

            var device = _serviceProvider.GetRequiredService<IDevice>();
            crashesExtraData.Add("IsNetworkConnected", device.IsNetworkConnected ? "True" : "False");

            Crashes.TrackError(trackingEx, crashesExtraData);

            var description = $"Network Exception: {wex.Message}";

            // Runs on the UI thread and clears IsBusy before the alert, because this handler can
            // run after LoginClickedAsync's finally has already queued its own reset.
            Application.Current.Dispatcher.Dispatch(async () =>
            {
                IsBusy = false;

                await Application.Current.MainPage.DisplayAlert("Login Failure", description, "OK");
            });
        }

        private void HandleGeneralExceptionOnLogin(Exception ex, string httpExMessage = "")
        {
            var crashesExtraData = HelperFunctions.CrashesExtra($"LoginPageViewModel.LoginTask");
            // An exact type match on the Java UnknownHostException. When the device reports no
            // network, a plain "No network connection" alert is shown instead of the exception
            // message.
            if (ex.GetType() == typeof(UnknownHostException))
            {
                var device = _serviceProvider.GetRequiredService<IDevice>();
                var isConnected = device.IsNetworkConnected;
                crashesExtraData.Add("IsNetworkConnected", isConnected ? "True" : "False");

                var tex = ex as UnknownHostException;
                Crashes.TrackError(tex, crashesExtraData);

                var description = $"Network Exception: {tex.Message}";

                Application.Current.Dispatcher.Dispatch(async () =>
                {
                    IsBusy = false;

                    if (isConnected == false)
                    {
                        await Application.Current.MainPage.DisplayAlert("Login Failure", "No network connection", "OK");
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Login Failure", description, "OK");
                    }
                });
            }
            else
            {
                // The HTTP message is attached only when a caller passes one, which only the HTTP
                // request handler does.
                if (!string.IsNullOrWhiteSpace(httpExMessage))
                    crashesExtraData.Add("HttpMessage", httpExMessage);

                Crashes.TrackError(ex, crashesExtraData);
                DisplayLoginRestFailure(ex.Message);
            }
        }

        /// <summary>
        /// Based on the response, based on the login, determine what the response was and what needs to occur.
        /// </summary>
        private async Task HandleLoginResponseAsync()
        {
            // The checks run top to bottom and the first match wins, so their order matters. For
            // example, FleetID -99 opens fleet selection, and -999 gives the other-device message,
            // only because both are tested before the general FleetID < 0 check. MobilityDeviceId
            // -1 and -2 have their own messages, and other negative values reach the later general
            // check. A FleetID of 0 with all other checks passing goes to the success handler,
            // because the branch check applies only when FleetID is above 0.
            if (_response.AccountID == -1)
            {
                DisplayLoginSetupFailure("Login code / pin not found..");
            }
            else if (_response.MobilityDeviceId == -1)
            {
                DisplayLoginSetupFailure("No Mobility Asset setup for this device in the current Entity.");
            }
            else if (_response.MobilityDeviceId == -2)
            {
                DisplayLoginSetupFailure("Not enough free licenses.");
            }
            else if (_response.FleetID == -1)
            {
                DisplayLoginSetupFailure("Device not setup against a fleet.");
            }
            else if (_response.DriverJobAllocationType == JobAllocationType.Never)
            {
                DisplayLoginSetupFailure("Driver is not authorised for either Local or Linehaul Work");
            }
            else if (_response.FleetID == -99)
            {
                App.ShowFleetSelectionPage(LoginCode, LoginPin, _response);
            }
            else if (_response.FleetID == -999)
            {
                DisplayLoginSetupFailure("Cannot login to a vehicle that has another device logged in.");
            }
            else if (_response.MobilityDeviceId < 0)
            {
                DisplayLoginSetupFailure("Device not setup as a Mobility Asset in Obdero");
            }
            else if (_response.FleetID < 0)
            {
                DisplayLoginSetupFailure("Vehicle not setup in Obdero");
            }
            else if (_response.FleetID > 0 && _response.VehicleBranchId <= 0)
            {
                DisplayLoginSetupFailure($"Fleet '{_response.FleetCode}' not setup against a branch");
            }
            else
                await HelperFunctions.HandleSuccessfullLoginAsync(_response, LoginCode, LoginPin);
        }

        private void HandleLoginException(Exception ex)
        {
            // The exception is only tracked and no alert is shown; clearing IsBusy is left to the
            // caller's finally block.
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"LoginPageViewModel.OnLoginButtonClicked"));
        }

        /// <summary>
        /// Display a login request failure back to the user
        /// </summary>
        /// <param name="loginResponseCode"></param>
        private void DisplayLoginRestFailure(string loginResponseCode)
        {
            // The reason is either the REST status text or an exception message. IsBusy is cleared
            // on the UI thread before the alert is awaited.
            Application.Current.Dispatcher.Dispatch(async () =>
            {
                IsBusy = false;
                await Application.Current.MainPage.DisplayAlert("Login Failure", $"Reason:{loginResponseCode}", "OK");
            });
        }

        /// <summary>
        /// Display the login failure back to the user
        /// </summary>
        /// <param name="reason"></param>
        private void DisplayLoginSetupFailure(string reason)
        {
            // Used for every rejection found in HandleLoginResponseAsync. It also clears IsBusy,
            // because that method can run from CheckPermissionsPage outside the login command's
            // finally block.
            Application.Current.Dispatcher.Dispatch(async () =>
            {
                IsBusy = false;
                await Application.Current.MainPage.DisplayAlert("Login Failure", $"Reason:{reason}", "OK");
            });
        }
    }
}
