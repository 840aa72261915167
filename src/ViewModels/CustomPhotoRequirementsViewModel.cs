/*
 * Walks the driver through photo requirements for each selected job whose
 * CustomPhotoRequirementSetting is above NotRequired, one job and one photo set at a time. The
 * constructor picks the jobs and loads the requirement catalogue, and InitialiseAsync must then be
 * awaited to show the first job. SetJobDetailsAsync works out the leg, the number of sets and the
 * requirements for that leg, and seeds JobActionController's status tracker. ResetCprListAsync
 * then rebuilds the displayed list from that tracker. Taking a photo marks a requirement done and
 * highlights the following one, while Next moves on by set, then by job, then to the next
 * completion page.
 */
using System.Windows.Input;

using Obdero.WebAPI.DTO.WelveRio;

using VELVATRO.DTO;

using WelveRio.Misc;
using WelveRio.UIClasses;

using Obdero.Contracts.Frontend.DriverCustomPhotoRequirements.GetDriverCustomPhotoRequirements;

using MvvmHelpers;
using MvvmHelpers.Commands;

namespace WelveRio.ViewModels;

internal class CustomPhotoRequirementsViewModel : BaseViewModel
{
  /// <summary>
  /// Jobs are walked in this order by _currentJobIndex, and InitialiseAsync indexes position 0, so
  /// the list must not be empty.
  /// </summary>
  private readonly IReadOnlyList<AllocatedJob> _selectedJobs;
  /// <summary>
  /// The catalogue is sorted by Order once, so every per-job filtered array keeps that order as
  /// well.
  /// </summary>
  private readonly IReadOnlyCollection<UICustomPhotoRequirement> _customPhotoRequirements;

  /// <summary>
  /// This list is refilled for each set with new instances, so the IsCurrent and Completed flags
  /// set here are on different objects from the catalogue entries.
  /// </summary>
  private readonly ObservableRangeCollection<UICustomPhotoRequirement> _displayedCustomPhotoRequirements;
  public ObservableRangeCollection<UICustomPhotoRequirement> DisplayedCustomPhotoRequirements => _displayedCustomPhotoRequirements;
  private readonly AsyncCommand _nextCommand;
  /// <summary>
  /// The command passes the tapped requirement to TakePhotoAsync.
  /// </summary>
  public ICommand TakePhotoCommand => new AsyncCommand<UICustomPhotoRequirement>(TakePhotoAsync);
  /// <summary>
  /// This value is recomputed on each read, and UpdateNextButton raises its change notification.
  /// </summary>
  public string NextButtonText => GetNextButtonText();
  public ICommand NextCommand => _nextCommand;

  /// <summary>
  /// This initial header is shown until ResetCprListAsync sets it from GetHeaderText.
  /// </summary>
  private string _headerText = "CN: {AC1234} - {1} of {1}";
  public string HeaderText { get => _headerText; private set => SetProperty(ref _headerText, value); }

  private int _currentJobIndex;
  private AllocatedJob _currentJob;
  private JobSenderReceiver _currentLeg;
  private LegType _legType;

  private UICustomPhotoRequirement[] _customPhotoRequirementsForJob;

  /// <summary>
  /// _totalSets is the number of photo sets for the current job, and _currentSet is 1-based within
  /// it.
  /// </summary>
  private int _totalSets,
    _currentSet;

  public CustomPhotoRequirementsViewModel()
  {
    // Jobs come from JobActionController's selection while it is in use, and from the database's
    // selected jobs otherwise.
    _selectedJobs = (JobActionController.Instance.InUse ? JobActionController.Instance.SelectedAllocatedJobs : Database.Instance.SelectedJobs)
      .Where(aj => aj.CustomPhotoRequirementSetting > CustomPhotoRequirements.NotRequired)
      .ToArray();

    _customPhotoRequirements = LoadCustomPhotoRequirements();

    _displayedCustomPhotoRequirements = new ObservableRangeCollection<UICustomPhotoRequirement>();

    // Next can only run when IsNextEnabled allows it, so any change to completion must be followed
    // by RaiseCanExecuteChanged.
    _nextCommand = new AsyncCommand(OnNextClickAsync, IsNextEnabled);
  }

  public async Task InitialiseAsync()
  {
    _currentJobIndex = 0;
    await SetJobDetailsAsync();
  }

  private IReadOnlyCollection<UICustomPhotoRequirement> LoadCustomPhotoRequirements()
    => Database.Instance.CustomPhotoRequirements.Select(cpr => new UICustomPhotoRequirement
    {
      Id = cpr.CustomPhotoRequirementId,
      Code = cpr.Code,
      Order = cpr.Order,
      DriverInstructions = cpr.DriverInstructions,
      OnPickup = cpr.OnPickup,
      OnDelivery = cpr.OnDelivery,
    }).OrderBy(cpr => cpr.Order).ToArray();

  private async Task SetJobDetailsAsync()
  {
    var job = _currentJob = _selectedJobs[_currentJobIndex];
    HelperFunctions.CurrentLegAndType(job, out _currentLeg, out _legType);
    // Under AllRequired there is one set per unit over all detail lines, and a quantity below 1
    // counts as 1, so quantities 3, 0 and 2 give 6 sets. Any other setting gives a single set.
    _totalSets = job.CustomPhotoRequirementSetting == CustomPhotoRequirements.AllRequired
      ? job.JobDetailLines.Sum(dl => (int)Math.Max(dl.Qty, 1))
      : 1;
    // When the leg type is neither Pickup nor Delivery, this array is empty and every set counts
    // as complete.
    _customPhotoRequirementsForJob = _customPhotoRequirements
      .Where(cpr => (_legType == LegType.Pickup && cpr.OnPickup) || (_legType == LegType.Delivery && cpr.OnDelivery))
      .ToArray();
    // The tracker must be seeded before ResetCprListAsync, which reads completion back from it for
    // each set.
    JobActionController.Instance.InitialiseCustomPhotoRequirementStatus(_currentJob.ConsignmentID, _currentLeg, _legType, _totalSets, _customPhotoRequirementsForJob, _currentJob.Attachments);
    _currentSet = 1;

    await ResetCprListAsync();
  }

  private string GetHeaderText() => $"{_selectedJobs[_currentJobIndex].JobNo} - {_currentSet} of {_totalSets}";

  private async Task TakePhotoAsync(UICustomPhotoRequirement requirement)
  {
    // Status changes only after a photo has actually been captured and queued.
    if (await UploadPhotoAsync(requirement))
    {
      requirement.IsCurrent = false;
      requirement.Completed = true;
      // Recording the completion in the tracker lets a later rebuild of this set show it as done.
      JobActionController.Instance.UpdateCustomPhotoRequirementStatus(_currentJob.ConsignmentID, _currentLeg, _currentSet, requirement.Id);
      var indexOfCurrentRequirement = _displayedCustomPhotoRequirements.IndexOf(requirement);
      var indexOfNextRequirement = indexOfCurrentRequirement + 1;

      // When the last requirement was just taken, none is highlighted, and the Next button is
      // refreshed so it can become enabled.
      if (indexOfNextRequirement < _displayedCustomPhotoRequirements.Count)
      {
        // Move to next requirement in this set
        var nextRequirement = _displayedCustomPhotoRequirements[indexOfNextRequirement];
        nextRequirement.IsCurrent = true;
      }
      UpdateNextButton();
    }
  }

  private async Task<bool> UploadPhotoAsync(UICustomPhotoRequirement requirement)
  {
    var encodedImage = await HelperFunctions.CapturePhotoAsBytesAsync();
    // An empty byte array is treated as no photo taken.
    if (encodedImage.Length == 0)
    {
      return false;
    }

    var gpsPosition = await GpsUpdater.Instance.CurrentPositionAsync();

    // Pickup legs, and jobs without a separate delivery consignment, use ConsignmentID, while the
    // other delivery legs use DeliveryConsignmentID.
    var consig = _legType == LegType.Pickup || (_currentJob.DeliveryConsignmentID is null)
      ? _currentJob.ConsignmentID
      : _currentJob.DeliveryConsignmentID.Value;

    // The message is queued without awaiting any upload result, and the filename encodes the
    // requirement, job, leg, set and total sets.
    RestService.EnqueueCustomPhotoRequirementMessage(
      consig,
      JobActionController.GetFilenameForCustomPhotoRequirement(requirement, _currentJob, _legType, _currentSet, _totalSets),
      encodedImage,
      gpsPosition
    );
    return true;
  }

  private void UpdateNextButton()
  {
    OnPropertyChanged(nameof(NextButtonText));
    _nextCommand.RaiseCanExecuteChanged();
  }

  private async Task ResetCprListAsync()
  {
    var job = _currentJob;
    // This maps requirement Id to completed for this set, and any Id that is missing counts as not
    // completed.
    var cprStatus = JobActionController.Instance.GetCustomPhotoRequirementsForSet(job.ConsignmentID, _currentLeg, _currentSet);
    _displayedCustomPhotoRequirements.ReplaceRange(
      _customPhotoRequirementsForJob.Select(cpr => new UICustomPhotoRequirement(cpr)
      {
        Completed = cprStatus.TryGetValue(cpr.Id, out var completed) && completed,
      })
    );

    var firstCurrentCpr = _displayedCustomPhotoRequirements.Where(cpr => !cpr.Completed)
      .OrderBy(cpr => cpr.Order)
      .FirstOrDefault();
    if (firstCurrentCpr is not null)
    {
      firstCurrentCpr.IsCurrent = true;
    }
    else
    {
      // When every requirement in the set is already done, this moves only to the next set
      // (false), recursing until it reaches an incomplete set or the last set.
      await AdvanceToNextStep(false);
    }

    // The header and button are set after any recursion, so the outermost call leaves the values
    // of the final set.
    HeaderText = GetHeaderText();
    UpdateNextButton();
  }

  private async Task AdvanceToNextStep(bool gotoNextJobOrPage)
  {
    // Steps are tried in order: next set, then next job, then the completion page, and a false
    // flag allows only the set step.
    if (_currentSet < _totalSets)
    {
      _currentSet++;
      await ResetCprListAsync();
    }
    else if (_currentJobIndex < _selectedJobs.Count - 1 && gotoNextJobOrPage)
    {
      _currentJobIndex++;
      await SetJobDetailsAsync();
    }
    else if (gotoNextJobOrPage)
    {
      await JobActionController.Instance.ShowNextCompletionPageAsync();
    }
  }

  private async Task OnNextClickAsync() => await AdvanceToNextStep(true);

  /// <summary>
  /// An empty displayed list also counts as all completed, which enables Next.
  /// </summary>
  private bool IsNextEnabled(object arg) => _displayedCustomPhotoRequirements.All(cpr => cpr.Completed);

  /// <summary>
  /// The text is "Done" only on the last job and last set once all its requirements are completed.
  /// </summary>
  private string GetNextButtonText() => (_currentJobIndex == _selectedJobs.Count - 1 && _currentSet == _totalSets && _displayedCustomPhotoRequirements.All(cpr => cpr.Completed)) ? "Done" : "Next";
}
