/*
 * Drives a page where the user looks up an asset by code, picks one of its sections or subsections
 * from a filterable list, marks the issue as a defect and sets a severity, optionally takes a
 * photo, and queues an issue report. Initialise sets the workflow and fleet. SearchAsync then
 * loads the asset's sections through RestService and flattens them into list rows.
 * SetSelectedSection maps a chosen row back to the section objects, and OnReportAsync reads them
 * to build the report. The loaded sections are shared state that DisposeAssetSections releases
 * after a report, a cancel or a new search. The visibility properties derive from whether an asset
 * and a section are currently selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WelveRio.ViewModels.CellViewModels;
using VELVATRO.DTO;
using Microsoft.Extensions.DependencyInjection;
using WelveRio.Misc;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace WelveRio.ViewModels
{
    public class ReportIssuePageViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Declaration order matters: ShowCancelButton compares with greater-than, so every value
        /// declared after FromMainMenu shows the cancel button.
        /// </summary>
        public enum WorkflowType
        {
            FromMainMenu,
            DriverLogin,
            CommenceLinehaulTrip,
        }

        WorkflowType _workflowType;
        private readonly Database _db = Database.Instance;
        int _fleetId;
        string _capturedPhoto;
        string _assetCode = "";

        private readonly List<SectionCellViewModel> _allSectionData;
        private DTOAssetSections _currentAssetSections;
        private DTOSection _currentSection;
        private DTOSubSection _currentSubSection;
        private string _assetDescription;
        private bool _defectSelected;
        private bool _criticalSelected;
        private bool _mediumSelected;
        private bool _lowSelected;
        private bool _assetSelected;
        private string _issueDescription;


        public string AssetCode
        {
            get => _assetCode;
            set => SetProperty(ref _assetCode, value);
        }

        public string AssetDescription
        {
            get => _assetDescription;
            set => SetProperty(ref _assetDescription, value);
        }

        public ObservableCollection<SectionCellViewModel> SectionData { get; }

        /// <summary>
        /// Setting this also sets CriticalSelected to the same value. Ticking defect therefore
        /// selects critical and clears medium and low, while unticking it clears critical only.
        /// </summary>
        public bool DefectSelected
        {
            get => _defectSelected;
            set
            {
                SetProperty(ref _defectSelected, value);
                CriticalSelected = _defectSelected;
            }
        }

        public string DefectNumber { get; set; }


        /// <summary>
        /// The three severity setters keep at most one severity true. Setting one to true clears
        /// the other two, and setting one to false turns no other on. The nested calls only pass
        /// false, so they stop after one level.
        /// </summary>
        public bool CriticalSelected
        {
            get => _criticalSelected;
            set
            {
                SetProperty(ref _criticalSelected, value);
                if (_criticalSelected)
                {
                    MediumSelected = false;
                    LowSelected = false;
                }
            }
        }

        public bool MediumSelected
        {
            get => _mediumSelected;
            set
            {
                SetProperty(ref _mediumSelected, value);
                if (_mediumSelected)
                {
                    CriticalSelected = false;
                    LowSelected = false;
                }
            }
        }

        public bool LowSelected
        {
            get => _lowSelected;
            set
            {
                SetProperty(ref _lowSelected, value);
                if (_lowSelected)
                {
                    CriticalSelected = false;
                    MediumSelected = false;
                }
            }
        }

        public bool AssetSelected
        {
            get => _assetSelected;
            // The two visibility properties are computed from AssetSelected, so their change
            // notifications are raised together with it.
            private set => SetProperty(ref _assetSelected, value, nameof(AssetSelected), nameof(IsSectionSearchVisible), nameof(IsIssueDescriptionVisible));
        }

        /// <summary>
        /// True once an asset is found and until a section is chosen, so the section list is shown
        /// only in that window.
        /// </summary>
        public bool IsSectionSearchVisible => AssetSelected && !IsSectionSelected;

        /// <summary>
        /// For section "Cab" with subsection code "L1" this gives "Cab - L1", and with no
        /// subsection just "Cab". With no section, null plus an empty string gives "".
        /// </summary>
        public string SelectedSectionName => _currentSection?.Name + (!string.IsNullOrWhiteSpace(_currentSubSection?.Code) ? $" - {_currentSubSection.Code}" : "");

        public bool IsSectionSelected => _currentSection != null;

        /// <summary>
        /// Reduces to AssetSelected &amp;&amp; IsSectionSelected, so the description field appears
        /// only once a section is chosen.
        /// </summary>
        public bool IsIssueDescriptionVisible => AssetSelected && !IsSectionSearchVisible;

        public string IssueDescription
        {
            get => _issueDescription;
            set => SetProperty(ref _issueDescription, value);
        }

        public bool ShowCancelButton => _workflowType > WorkflowType.FromMainMenu;

        public ReportIssuePageViewModel()
        {
            _allSectionData = [];
            SectionData = [];
            // Values from a linehaul trip being commenced take precedence over the logged-in
            // fleet. Initialise can still override them.
            _fleetId = Database.Instance.CommenceTripLinehaulFleetId ?? Database.Instance.LoggedInFleetId;
            _assetCode = Database.Instance.CommenceTripLinehaulFleetCode ?? Database.Instance.LoggedInFleetCode;
        }

        /// <summary>
        /// Arguments left null keep the values set by the constructor. AssetCode goes through its
        /// property so the page is notified, while _fleetId is stored directly.
        /// </summary>
        public void Initialise(WorkflowType workflowType, int? fleetId = null, string fleetCode = null)
        {
            _workflowType = workflowType;
            // ShowCancelButton is computed from _workflowType, so its change is announced by hand.
            OnPropertyChanged(nameof(ShowCancelButton));

            _fleetId = fleetId ?? _fleetId;
            AssetCode = fleetCode ?? _assetCode;
        }

        #region Commands
        ICommand _reportCommand;
        /// <summary>
        /// Each command is created on first access and reused afterwards.
        /// </summary>
        public ICommand ReportCommand => _reportCommand ?? (_reportCommand = new Command(async () => await OnReportAsync()));

        ICommand _takePhotoCommand;
        public ICommand TakePhotoCommand => _takePhotoCommand ?? (_takePhotoCommand = new Command(async () => await OnPhotoCaptureAsync()));

        ICommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new Command(async () => await OnCancelAsync()));

        /// <summary>
        /// FromMainMenu has no case here, so cancelling in that workflow only releases the loaded
        /// sections; the cancel button is hidden in that workflow anyway.
        /// </summary>
        private async Task OnCancelAsync()
        {
            DisposeAssetSections();

            switch (_workflowType)
            {
                case WorkflowType.CommenceLinehaulTrip:
                    await App.NavigationPopAsync();
                    break;
                case WorkflowType.DriverLogin:
                    await HelperFunctions.ShowNextLoginProcessPageAsync();
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the service returns a result with no error message. An empty code
        /// only shows an alert. IsBusy is set after the code check, and the finally block clears it
        /// on every path, including the early return.
        /// </summary>
        public async Task<bool> SearchAsync()
        {
            bool success = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(AssetCode))
                {
                    IsBusy = true;

                    RestService rest = RestService.Instance;

                    DTOAssetSections dto = await rest.QueryAssetSectionsAsync(_fleetId, AssetCode);
                    if (dto != null)
                    {
                        if (!string.IsNullOrWhiteSpace(dto.ErrMsg))
                        {
                            await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Search Asset Error", dto.ErrMsg, "OK");
                            return success;
                        }

                        // Clearing first releases any previously loaded sections and resets the
                        // section selection before the new result is stored.
                        ClearAsset();

                        AssetSelected = true;
                        // The code is replaced with the one the server returns, which can differ
                        // from what was typed.
                        AssetCode = dto.Code ?? "";
                        // For example, code "T123" with rego "ABC1" gives "T123 [ABC1]"; with no
                        // rego it gives just "T123".
                        AssetDescription = $"{AssetCode}{(!string.IsNullOrWhiteSpace(dto.Rego) ? $" [{dto.Rego}]" : "")}";
                        _currentAssetSections = dto;
                        PopulateSectionsListView();

                        success = true;
                    }
                    else
                    {
                        RestService.LogError(new NullReferenceException("SearchAsset Response is null"), $"{HelperFunctions.GetCallerName()} - SearchAsset returned nothing. Reason: {rest.LastResponseStatus}");
                        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Search Asset Failure", "Reason:" + rest.LastResponseStatus, "OK");
                    }
                }
                else
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Search Asset Error", "Please enter an Asset or Rego number to search", "OK");
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Search Asset Failure", "Application Exception", "OK");
            }
            finally
            {
                IsBusy = false;
            }

            return success;
        }

        private async Task OnPhotoCaptureAsync()
        {
            bool takePhoto = true;
            // Asks for confirmation only when a photo is already held; cancelling keeps the
            // existing photo.
            if (!string.IsNullOrEmpty(_capturedPhoto))
            {
                takePhoto = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Overwrite Existing Photo", "The existing photo will be overwritten", "OK", "Cancel");
            }

            if (takePhoto)
            {
                _capturedPhoto = await HelperFunctions.CapturePhotoAsync();
            }
        }

        /// <summary>
        /// Checks run in order: an asset, then a section, then a defect number when defect is
        /// ticked. The first failing check shows its alert and stops.
        /// </summary>
        private async Task OnReportAsync()
        {
            if (_currentAssetSections == null)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Report Issue", "Please select an asset", "OK");
                return;
            }

            if (_currentSection == null)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Report Issue", "Please select a section", "OK");
                return;
            }

            if (_defectSelected && string.IsNullOrWhiteSpace(DefectNumber))
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Report Issue", "Please enter the defect number", "OK");
                return;
            }

            // A report without a subsection sends SubsectionId 0. DefectNumber is trimmed and sent
            // only for defects, otherwise it is null.
            DTOReportIssue dto = new()
            {
                AssetId = _currentAssetSections.AssetId,
                AssetRecordTypeId = _currentAssetSections.AssetRecordTypeId,
                SectionId = _currentSection.Id,
                SubsectionId = _currentSubSection?.Id ?? 0,
                Description = IssueDescription,
                IsDefect = _defectSelected,
                DefectNumber = _defectSelected ? DefectNumber.Trim() : null,
                Critical = _criticalSelected,
                Medium = _mediumSelected,
                Low = _lowSelected,
                Guid = Guid.NewGuid(),
            };

            RestService.EnqueueWorkshopIssue(dto);

            if (!string.IsNullOrEmpty(_capturedPhoto))
            {
                // The photo carries the same Guid as the issue, which is what links the two queued
                // items. Its name is the local time formatted as year through seconds.
                RestService.EnqueueWorkshopPhoto(new DTOIssueImage
                {
                    Guid = dto.Guid,
                    EncodedImage = _capturedPhoto,
                    EntityId = Database.Instance.EntityID.Value,
                    Name = DateTime.Now.ToString("yyyyMMddHHmmss")
                });
            }

            // The report already holds copies of the ids it needs, so the sections can be released
            // before navigating.
            DisposeAssetSections();

            switch (_workflowType)
            {
                case WorkflowType.CommenceLinehaulTrip:
                    await LinehaulHelperFunctions.ShowNextCommenceTripPageAsync();
                    break;

                case WorkflowType.DriverLogin:
                    await HelperFunctions.ShowNextLoginProcessPageAsync();
                    break;

                case WorkflowType.FromMainMenu:
                    App.SelectFirstMenuPage();
                    break;
            }
        }

        public void ClearAsset()
        {
            DisposeAssetSections();

            AssetCode = "";
            AssetDescription = "";
            AssetSelected = false;

            ClearSelectedSection();
        }
        #endregion



        /// <summary>
        /// Flattens the sections into one list: each section row is followed by its subsection
        /// rows, which carry ParentId. For example, section "Cab" (Id 5) with subsection "L1" (Id
        /// 9) gives rows "Cab"/5 and "Cab - L1"/9 with ParentId 5. _allSectionData keeps the full
        /// list, and SectionData is the collection that filtering rebuilds.
        /// </summary>
        private void PopulateSectionsListView()
        {
            _allSectionData.Clear();

            foreach (var section in _currentAssetSections.sections)
            {
                SectionCellViewModel sectionVm = new()
                {
                    Description = section.Name,
                    Id = section.Id
                };

                _allSectionData.Add(sectionVm);

                foreach (var subsection in section.subsections)
                {
                    sectionVm = new()
                    {
                        Description = $"{section.Name} - {subsection.Code}",
                        Id = subsection.Id,
                        ParentId = section.Id,
                    };
                    _allSectionData.Add(sectionVm);
                }
            }

            SectionData.Clear();
            _allSectionData.ForEach(SectionData.Add);
        }

        /// <summary>
        /// Matches case-insensitively on Description. A subsection's description includes its
        /// section's name, so searching for a section name also lists its subsections. A blank
        /// filter restores all rows.
        /// </summary>
        public void FilterSectionsListView(string filter)
        {
            SectionData.Clear();

            if (string.IsNullOrWhiteSpace(filter))
                _allSectionData.ForEach(SectionData.Add);
            else
                _allSectionData.Where(section => section.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(SectionData.Add);

        }

        public void ClearSelectedSection()
        {
            SetSelectedSection(null);
        }


        /// <summary>
        /// Maps a list row back to the loaded section objects by Id. A row with ParentId is a
        /// subsection, so its parent section is found first and then the subsection within it.
        /// SingleOrDefault throws if more than one item shares an Id.
        /// </summary>
        public void SetSelectedSection(SectionCellViewModel section)
        {
            if (section == null)
            {
                _currentSection = null;
                _currentSubSection = null;
            }
            else if (section.ParentId.HasValue)
            {
                _currentSection = _currentAssetSections.sections.Where(f => f.Id == section.ParentId.GetValueOrDefault() && section.ParentId.HasValue).SingleOrDefault();
                _currentSubSection = _currentSection.subsections.Where(f => f.Id == section.Id).SingleOrDefault();
            }
            else
            {
                _currentSection = _currentAssetSections.sections.Where(f => f.Id == section.Id).SingleOrDefault();
                _currentSubSection = null;
            }

            // The name and both visibility properties depend on the selected section, so each one
            // is announced.
            OnPropertyChanged(nameof(SelectedSectionName));
            OnPropertyChanged(nameof(IsSectionSelected));
            OnPropertyChanged(nameof(IsSectionSearchVisible));
            OnPropertyChanged(nameof(IsIssueDescriptionVisible));
        }

        /// <summary>
        /// Called on cancel, after reporting and from ClearAsset. The subsection is only dropped,
        /// while the section and the asset sections are disposed. All three are set to null, so
        /// later checks such as IsSectionSelected and OnReportAsync's validation treat them as
        /// absent.
        /// </summary>
        private void DisposeAssetSections()
        {
            if (_currentSubSection is not null)
            {
                _currentSubSection = null;
            }

            if (_currentSection is not null)
            {
                _currentSection.Dispose();
                _currentSection = null;
            }

            if (_currentAssetSections is not null)
            {
                _currentAssetSections.Dispose();
                _currentAssetSections = null;
            }
        }


    }
}
