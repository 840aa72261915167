/*
 * Builds the HTML for a map page by reading the HEREMap.html template and replacing its HERE
 * placeholder tokens with credentials held in Database.
 */
using WelveRio.Misc;

namespace WelveRio.ViewModels
{
    public class CurrentLocationMapViewModel : BaseViewModel
    {
        private string _htmlSource;
        public string HTMLSource
        {
            get => _htmlSource;
            private set => SetProperty(ref _htmlSource, value);
        }
        public async Task LoadHTMLSourceAsync()
        {
            try
            {
                // Each Replace swaps every occurrence of its token. On failure the error is
                // tracked and HTMLSource keeps its earlier value, which is null before the first
                // successful load.
                HTMLSource = (await HelperFunctions.ReadTextFileAsync("HEREMap.html"))
                    .Replace("HERE_APP_ID", Database.Instance.HereMapAppID)
                    .Replace("HERE_APP_CODE", Database.Instance.HereMapAppCode)
                    .Replace("HERE_API_KEY", Database.Instance.HereMapsApiKey);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, HelperFunctions.CrashesExtra("CurrentLocationMapViewModel.LoadHTMLSourceAsync"));
            }
        }
    }
}
