/*
 * Records a fridge temperature on the current leg of the selected job. The user types the unsigned
 * number into TemperatureValue and toggles MinusSelected for the sign. The OK command checks the
 * text against App.ValidTemperatures, looks up the selected job in Database and hands it to
 * CaptureLegTempAsync. That method joins the sign and number, parses the result, stores it as the
 * leg's FridgeTemp and pops the page; a parse or store failure is logged and shown in an alert.
 */
using WelveRio.Misc;
using VELVATRO.DTO;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace WelveRio.ViewModels
{
    public class CaptureFridgeTempViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public string TemperatureValue { get; set; } = "";
        public string MinusDisplay => _minusSelected ? "-" : "";
        private bool _minusSelected;
        public bool MinusSelected
        {
            get => _minusSelected;
            // Raises MinusDisplay as well, so a label bound to the "-" sign refreshes when the
            // toggle changes.
            set => SetProperty(ref _minusSelected, value, nameof(MinusSelected), nameof(MinusDisplay));
        }

        private ICommand _okClickCommand;
        public ICommand OKClickCommand =>
            _okClickCommand ?? (_okClickCommand = new Command(async () =>
            {
                // The pattern is checked only against the typed text; the sign comes separately
                // from MinusSelected.
                if (!App.ValidTemperatures().IsMatch(TemperatureValue))
                {
                    await Application.Current.MainPage.DisplayAlert("Validation Error", $"Entered Value [{TemperatureValue}] is not valid", "OK");
                    return;
                }
                var databaseInstance = Database.Instance;
                AllocatedJob selectedJob = databaseInstance.JobByConsignmentId(databaseInstance.SelectedJobId);
                await CaptureLegTempAsync(selectedJob);
            }));

        private async Task CaptureLegTempAsync(AllocatedJob selectedJob)
        {
            HelperFunctions.CurrentLegAndType(selectedJob, out JobSenderReceiver currentLeg, out _);

            try
            {
                // With MinusSelected true and "4.5" typed, this gives "-4.5", which parses to
                // -4.5; invariant culture means "." is always the decimal separator.
                var temperatureValue = MinusDisplay + TemperatureValue;
                currentLeg.FridgeTemp = decimal.Parse(temperatureValue, CultureInfo.InvariantCulture);

                // The page is popped only after the value has been stored.
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());

                await Application.Current.MainPage.DisplayAlert("Application Error", ex.Message, "OK");
            }
        }
    }
}
