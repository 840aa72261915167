/*
 * Collects a minimum and a maximum probe temperature, each with a sign toggle, and writes them to
 * the selected detail lines of the selected job. OKClickCommand checks both strings against
 * App.ValidTemperatures. CaptureDetailLineTempsAsync then prefixes each value with its sign,
 * parses it, updates every selected line, refreshes the open job details page and pops the current
 * page.
 */
using System.Globalization;
using VELVATRO.DTO;

namespace WelveRio.ViewModels
{
    public class CaptureDetailLineTempViewModel : BaseViewModel
    {
        private bool _mpSelected1 = false;
        private bool _mpSelected2 = false;

        public string MinTemp { get; set; } = "";
        public string MaxTemp { get; set; } = "";

        /// <summary>
        /// A selected toggle means negative: it shows '-', and that same text becomes the sign
        /// prefix when the value is parsed, while an unselected toggle gives '+'.
        /// </summary>
        public string MPSelectorDisplay1 => _mpSelected1 ? "-" : "+";
        /// <summary>
        /// Passing the display property name makes the sign text refresh whenever the toggle
        /// changes.
        /// </summary>
        public bool MPSelected1 { get => _mpSelected1; set=> SetProperty(ref _mpSelected1, value, nameof(MPSelectorDisplay1)); }
        public string MPSelectorDisplay2 => _mpSelected2 ? "-" : "+";
        public bool MPSelected2 { get => _mpSelected2; set => SetProperty(ref _mpSelected2, value, nameof(MPSelectorDisplay2)); }


        // OKClickCommand
        private ICommand _okClickCommand;
        public ICommand OKClickCommand => _okClickCommand ??= new Command(async () =>
        {
            bool validMinTemp = App.ValidTemperatures().IsMatch(MinTemp);
            bool validMaxTemp = App.ValidTemperatures().IsMatch(MaxTemp);

            if (!validMinTemp)
            {
                await Application.Current.MainPage.DisplayAlert("To Temperature", $"Ented Value [{MinTemp}] is not valid", "OK");
            }
            else if (!validMaxTemp)
            {
                await Application.Current.MainPage.DisplayAlert("From Temperature", $"Ented Value [{MaxTemp}] is not valid", "OK");
            }
            else
            {
                // Apply the MinTemp and MaxTemp
                var db = Database.Instance;
                var selectedJob = db.JobByConsignmentId(db.SelectedJobId);
                await CaptureDetailLineTempsAsync(selectedJob);
            }
        });

        private async Task CaptureDetailLineTempsAsync(AllocatedJob selectedJob)
        {
            try
            {
                // Example: MinTemp '4.5' with MPSelected1 true gives '-4.5', which parses to -4.5.
                // A blank entry gives zero. The invariant culture makes '.' the decimal separator
                // on every device.
                var minTempStr = !string.IsNullOrWhiteSpace(MinTemp) ? MPSelectorDisplay1 + MinTemp : "";
                decimal minTemp = !string.IsNullOrWhiteSpace(minTempStr) ? decimal.Parse(minTempStr, CultureInfo.InvariantCulture) : decimal.Zero;

                var maxTempStr = !string.IsNullOrWhiteSpace(MaxTemp) ? MPSelectorDisplay2 + MaxTemp : "";
                decimal maxTemp = !string.IsNullOrWhiteSpace(maxTempStr) ? decimal.Parse(maxTempStr, CultureInfo.InvariantCulture) : decimal.Zero;

                // Each selected line is matched by LineID to the job's detail line, and every
                // match gets the same pair of values.
                foreach (var cellModel in Database.Instance.SelectedJobDetailLines.Where(f => f.Selected))
                {
                    var detailLine = selectedJob.JobDetailLines.Where(f => f.LineId == cellModel.LineID).FirstOrDefault();
                    detailLine.MinTempProbe = minTemp;
                    detailLine.MaxTempProbe = maxTemp;
                }

                // Update the values on the page
                var page = App.FindOpenJobDetailsPage();
                page?.UpdateTemperaturesOnDetailLines();

                // The job details page is refreshed before the pop, so the new temperatures are
                // already shown when this page closes.
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                // The entered values and both sign texts are attached to the crash report, and the
                // exception message is shown to the user.
                var crashesExtra = HelperFunctions.CrashesExtra($"{nameof(CaptureDetailLineTempViewModel)}.{nameof(OKClickCommand)}");
                crashesExtra.Add("To Temp", MinTemp);
                crashesExtra.Add("From Temp", MaxTemp);
                crashesExtra.Add("MPSelectorDisplay1", MPSelectorDisplay1);
                crashesExtra.Add("MPSelectorDisplay2", MPSelectorDisplay2);
                Crashes.TrackError(ex, extraInfo: crashesExtra);
                await Application.Current.MainPage.DisplayAlert("Temperature Error", ex.Message, "OK");
            }
        }
    }
}
