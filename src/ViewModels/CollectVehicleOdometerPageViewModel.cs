/*
 * Collects an odometer reading for a fleet vehicle and routes it according to the workflow. OK
 * rejects blank input, strips the characters matched by App.ValidOdometerReadings and parses what
 * remains as a double. A LinehaulManifest reading is kept in Database for a later request before
 * the commence-trip pages continue. Any other workflow queues the reading to RestService and
 * continues the login pages. Errors are reported to AppCenter Crashes.
 */
using WelveRio.Misc;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace WelveRio.ViewModels
{
    public class CollectVehicleOdometerPageViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// PudRunsheet starts at 1, so the enum's default value 0 is not a named member and would
        /// reach the default branch.
        /// </summary>
        public enum WorkflowType { PudRunsheet = 1, LinehaulManifest };
        private readonly WorkflowType _workflowType;

        private string _odometerReading = "";
        public string OdometerReading
        {
            get => _odometerReading;
            set => SetProperty(ref _odometerReading, value);
        }

        private ICommand _okClickCommand;
        public ICommand OkClickCommand =>
            _okClickCommand ??= new Command(OnOkButtonClicked);

        private readonly int _fleetId;
        public CollectVehicleOdometerPageViewModel(WorkflowType workflowType, int fleetId)
        {
            _workflowType = workflowType;
            _fleetId = fleetId;
        }

        private async void OnOkButtonClicked()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(OdometerReading))
                {
                    await Application.Current.MainPage.DisplayAlert("Odometer Error", "Odometer value required", "OK");
                    return;
                }

                // Writes the stripped text back to the bound property, so the entry shows the
                // cleaned value. If nothing is left, Parse throws and the catch only records the
                // error.
                OdometerReading = App.ValidOdometerReadings().Replace(OdometerReading, "");
                var odometerValue = Double.Parse(OdometerReading, CultureInfo.InvariantCulture);

                switch (_workflowType)
                {
                    // Every value other than LinehaulManifest takes this branch, wherever it sits
                    // in the switch.
                    default:
                        RestService.EnqueueVehicleOdomoterValue(odometerValue, _fleetId);
                        await HelperFunctions.ShowNextLoginProcessPageAsync();
                        break;
                    case WorkflowType.LinehaulManifest:
                        Database.Instance.SavedOdometerReadingRequest = new(_fleetId, odometerValue);
                        await LinehaulHelperFunctions.ShowNextCommenceTripPageAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, HelperFunctions.CrashesExtra("CollectVehicleOdometerPageViewModel.OnOkButtonClicked"));
            }
        }
    }
}
