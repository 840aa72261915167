/*
 * Shows delivery codes for the jobs being completed and lets the driver confirm one, or carry on
 * without one, before JobActionController moves to the next completion page. Codes are loaded once
 * in the constructor, and only while JobActionController is in use. A general list may be replaced
 * by, or merged with, the codes of a single debtor. NextButtonClickCommandCanExecute acts as a
 * guard so that the Next action runs at most once at a time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;


using WelveRio.Misc;
using WelveRio.SQLiteEx;

using VELVATRO.DTO;

using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels;

public class DeliveryCodesViewModel : BaseViewModel, INotifyPropertyChanged
{
  /// <summary>
  /// The flag is cleared while Next is being handled and set again when the driver declines or an
  /// error occurs.
  /// </summary>
  private bool _nextButtonClickCommandCanExecute = true;
  private DBFutileReason _selectedDeliveryCode;

  public RelayCommand<DBFutileReason> OnFutileReasonRowTappedCommand { get; set; }

  public bool NextButtonClickCommandCanExecute
  {
    get => _nextButtonClickCommandCanExecute;
    set => SetProperty(ref _nextButtonClickCommandCanExecute, value);
  }

  private ICommand _nextClickCommand;
  /// <summary>
  /// The command is created on first read, and OnNextButtonClicked also checks the flag itself.
  /// </summary>
  public ICommand NextClickCommand => _nextClickCommand ??= new Command(OnNextButtonClicked, () => NextButtonClickCommandCanExecute);

  private ObservableCollection<DBFutileReason> _deliveryCodes;

  /// <summary>
  /// Returns the List of DeliveryCodes
  /// </summary>
  public ObservableCollection<DBFutileReason> DeliveryCodes
  {
    get => _deliveryCodes;
    private set => SetProperty(ref _deliveryCodes, value);
  }

  public DeliveryCodesViewModel()
  {
    LoadDeliveryCodes();

    OnFutileReasonRowTappedCommand = new RelayCommand<DBFutileReason>(OnDeliveryCodeRowTapped);
  }

  private void LoadDeliveryCodes()
  {
    try
    {
      if (JobActionController.Instance.InUse)
      {
        var database = Database.Instance;
        var retVal = database.GetDeliveryCodes();

        // Debtor-specific codes are considered only when the selected jobs do not span multiple
        // debtors.
        if (!database.MultipleDebtors(JobActionController.Instance.SelectedJobIds))
        {
          // The job comes from Database.SelectedJobId when it is positive, and otherwise from the
          // first selected job that allows PDA delivery codes.
          var allocatedJob = database.SelectedJobId > 0 ? database.JobByConsignmentId(database.SelectedJobId) : JobActionController.Instance.SelectedAllocatedJobs.FirstOrDefault(j => j.AllowPdaDeliveryCodes);

          if (allocatedJob != null)
          {
            var otherDeliveryCodes = database.GetDeliveryCodes(allocatedJob.DebtorId);

            // If the debtor has 2 codes and the general list has 5, true gives 2 and false or null
            // gives 7. True with no debtor codes keeps the 5.
            if (allocatedJob.OnlyUseDebtorDeliveryCodes == true)
            {
              if (otherDeliveryCodes.Any())
              {
                retVal = otherDeliveryCodes;
              }
            }
            else
            {
              // This appends to the list returned by GetDeliveryCodes, and duplicates are not
              // removed.
              retVal.AddRange(otherDeliveryCodes);
            }
          }
        }

        // A null list falls back to an empty collection.
        DeliveryCodes = new ObservableCollection<DBFutileReason>(retVal ?? []);
      }
    }
    catch (Exception e)
    {
      // The error is reported and swallowed, leaving DeliveryCodes as it was.
      Crashes.TrackError(e, HelperFunctions.CrashesExtra("FutileReasonsViewModel.LoadFutileReasonsAsync"));
    }
  }

  /// <summary>
  /// After a clear, Next asks for confirmation to continue without a code.
  /// </summary>
  public void ClearSelectedDeliveryCode()
  {
    _selectedDeliveryCode = null;
  }

  /// <summary>
  /// After confirmation, this proceeds at once as if Next were pressed, and declining keeps any
  /// earlier selection.
  /// </summary>
  public async void OnDeliveryCodeRowTapped(DBFutileReason reason)
  {
    if (reason != null)
    {
      var selected = await Application.Current.MainPage.DisplayAlert("Delivery Codes",
        "You have selected delivery code '" + reason.Description + "'. Is this correct?",
        "Yes",
        "No");
      if (selected)
      {
        _selectedDeliveryCode = reason;
        OnNextButtonClicked();
      }
    }
  }

  private async void OnNextButtonClicked()
  {
    try
    {
      if (NextButtonClickCommandCanExecute)
      {
        NextButtonClickCommandCanExecute = false;
        if (JobActionController.Instance.InUse)
        {
          var canProceed = _selectedDeliveryCode != null;
          if (!canProceed)
          {
            canProceed = await Application.Current.MainPage.DisplayAlert("Delivery Codes", "You have not selected a Delivery Code. Are you sure you want to continue without one?", "Yes", "No");
          }
          if (canProceed)
          {
            // This is null when the driver agreed to continue without a code.
            JobActionController.Instance.SelectedDeliveryCode = _selectedDeliveryCode;
            await JobActionController.Instance.ShowNextCompletionPageAsync();
            // The flag stays false after navigating, which blocks further taps on this page.
            return;
          }
          NextButtonClickCommandCanExecute = true;
        }
      }
    }
    catch (Exception e)
    {
      // The flag is restored so the driver can try again.
      RestService.LogError(e, HelperFunctions.GetCallerName());
      NextButtonClickCommandCanExecute = true;
    }
  }
}
