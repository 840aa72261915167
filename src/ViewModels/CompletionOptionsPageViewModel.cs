/*
 * Offers delivery completion checkboxes and turns the ticked ones into a DeliveryCompletionOptions
 * stored on Database. Three options are always listed; Rubbish Removed appears only when the login
 * response enables it. NextButtonClickCommandCanExecute acts as a busy flag: it is cleared when a
 * Next click starts and set again only if there is no active job controller or an error occurs.
 * Otherwise it stays false while the next completion page is shown.
 */
using WelveRio.Misc;
using WelveRio.UIClasses;
using VELVATRO.DTO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace WelveRio.ViewModels
{
    public class CompletionOptionsPageViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public List<UICompletionOption> DeliveryOptionItems { get; }

        /// <summary>
        /// Each constant is both the text shown for an option and the key matched in
        /// GenerateCompletionOptions, so editing one changes both.
        /// </summary>
        const string _WAS_TIMESLOT = "Was Timeslot", _HAND_UNLOADED = "Hand Unloaded", _TAILGATE = "Tailgate", _RUBBISH_REMOVAL = "Rubbish Removed";
      
        public CompletionOptionsPageViewModel()
        {
            DeliveryOptionItems = new()
            {
                new(_WAS_TIMESLOT),
                new(_HAND_UNLOADED),
                new(_TAILGATE),
            };

            if (Database.Instance.LoginResponse.ShowRubbishRemovedOption)
            {
                DeliveryOptionItems.Add(new(_RUBBISH_REMOVAL));
            }
        }

        private ICommand _nextButtonClickCommand;
        public ICommand NextButtonClickCommand =>
            _nextButtonClickCommand ?? (_nextButtonClickCommand = new Command(OnNextButtonClicked));

        private bool _nextButtonClickCommandCanExecute = true;
        public bool NextButtonClickCommandCanExecute
        {
            get => _nextButtonClickCommandCanExecute;
            set => SetProperty(ref _nextButtonClickCommandCanExecute, value);
        }
        private async void OnNextButtonClicked()
        {
            try
            {
                // Ignores repeat taps while an earlier click is still running.
                if (NextButtonClickCommandCanExecute)
                {
                    NextButtonClickCommandCanExecute = false;

                    // The options are saved even when no controller is in use.
                    Database.Instance.CompletionOptions = GenerateCompletionOptions();

                    if (JobActionController.Instance.InUse)
                        await JobActionController.Instance.ShowNextCompletionPageAsync();
                    else
                        NextButtonClickCommandCanExecute = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, HelperFunctions.CrashesExtra("CompletionOptionsPageViewModel.OnNextButtonClicked"));

                NextButtonClickCommandCanExecute = true;
            }
        }

        private DeliveryCompletionOptions GenerateCompletionOptions()
        {
            var completionOptions = new DeliveryCompletionOptions();
            // Unticked options keep the default false; ticking only Tailgate gives Tailgate true
            // and the other three false.
            foreach (var selectedOption in DeliveryOptionItems.Where(f => f.Selected))
            {
                // An item whose Description matches none of the constants sets nothing.
                switch (selectedOption.Description)
                {
                    case _WAS_TIMESLOT: completionOptions.WasTimeslot = true; break;
                    case _HAND_UNLOADED: completionOptions.HandUnloaded = true; break;
                    case _TAILGATE: completionOptions.Tailgate = true; break;
                    case _RUBBISH_REMOVAL: completionOptions.RubbishRemoval = true; break;
                }
            }
            return completionOptions;
        }
    }
}
