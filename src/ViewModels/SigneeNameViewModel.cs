/*
 * Prefills a signee name from the database and, on Next, rejects a blank or whitespace name with
 * an alert. Otherwise it saves the trimmed name back to the database and, when the job action
 * controller is in use, asks the controller for the next completion page.
 */
using System.Windows.Input;
using WelveRio.Misc;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Completion step that records who signs for the freight before the signature page.
    /// </summary>
    public class SigneeNameViewModel : BaseViewModel
    {
        /// <summary>
        /// Read once when the view model is created, so a name stored by an earlier visit shows
        /// again.
        /// </summary>
        private string _signeeName = Database.Instance.SigneeName;

        public string SigneeName
        {
            get => _signeeName;
            set => SetProperty(ref _signeeName, value);
        }

        private bool _nextButtonClickCommandCanExecute = true;
        public bool NextButtonClickCommandCanExecute
        {
            get => _nextButtonClickCommandCanExecute;
            set => SetProperty(ref _nextButtonClickCommandCanExecute, value);
        }

        private ICommand _nextClickCommand;
        public ICommand NextClickCommand => _nextClickCommand ??= new Command(OnNextClicked);

        /// <summary>
        /// Same re-entry guard as CompletionOptionsPageViewModel: the flag stays false once the
        /// completion flow moves on, and is reset when nothing navigates.
        /// </summary>
        private async void OnNextClicked()
        {
            if (!NextButtonClickCommandCanExecute)
                return;

            try
            {
                // Cleared before the first await, so a second tap while the alert or the next page
                // is pending returns at the guard.
                NextButtonClickCommandCanExecute = false;

                if (string.IsNullOrWhiteSpace(SigneeName))
                {
                    await Application.Current.MainPage.DisplayAlert("Signee Name", "Please enter the name of the signee", "OK");
                    NextButtonClickCommandCanExecute = true;
                    return;
                }

                // Only the stored copy is trimmed; the bound SigneeName keeps any surrounding
                // spaces the user typed.
                Database.Instance.SigneeName = SigneeName.Trim();

                if (JobActionController.Instance.InUse)
                    await JobActionController.Instance.ShowNextCompletionPageAsync();
                else
                    NextButtonClickCommandCanExecute = true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(SigneeNameViewModel)}.{nameof(OnNextClicked)}"));
                NextButtonClickCommandCanExecute = true;
            }
        }
    }
}
