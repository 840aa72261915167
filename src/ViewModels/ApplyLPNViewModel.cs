using VELVATRO.DTO;
using System.Collections.ObjectModel;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Used by 'Apply LPN' View page.
    /// </summary>
    public class ApplyLPNViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once at construction. Later selection changes don't affect this instance.
        /// </summary>
        private readonly AllocatedJob _currentlySelectedJob;

        // Collection of LPNs grouped by consignment number
        public ObservableCollection<GroupedLPNModel> GroupedLPNs { get; private set; }

        // Bindable entry proeprties
        public string CNEntry { get; set; }
        public string LPNEntry { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="ApplyLPNViewModel"/> class.
        /// </summary>
        public ApplyLPNViewModel()
        {
            GroupedLPNs = new ObservableCollection<GroupedLPNModel>();
            _currentlySelectedJob = LoadCurrentlySelectedJob();
            // Must run after _currentlySelectedJob is set, because it filters on its JobNo.
            LoadLinkedLPNs();
        }

        /// <summary>
        /// Retrieves currently selected job from Database MultiJob collection or ad-hoc job. If no job
        /// is found, null is returned.
        /// </summary>
        /// <returns>The currently selected job or null if none valid is found.</returns>
        private AllocatedJob LoadCurrentlySelectedJob()
        {
            var db = Database.Instance;
            var multiSelectedJobs = WelveRio.Misc.JobActionController.Instance.SelectedAllocatedJobs;
            // Multi-selected jobs take priority over SelectedJobId. Only the first of them is
            // used.
            if (multiSelectedJobs.Count > 0)
            {
                return multiSelectedJobs.FirstOrDefault();
            }

            return db.JobByConsignmentId(db.SelectedJobId);
        }

        /// <summary>
        /// Returns boolean indicating if the 'Currently Selected Job' is a 'NKP' job type or not.
        /// </summary>
        /// <returns>
        /// 'True' if the job is 'NKP' (AllocationType==AllocationType.NKP).
        /// 'False' if the job is 'non-NKP'
        /// </returns>
        public bool IsNakedPickup => _currentlySelectedJob.AllocationType == AllocationType.NKP;

        // AddLPNClickCommand
        private ICommand _addLPNClickCommand;
        public ICommand AddLPNClickCommand => _addLPNClickCommand ??= new Command(async () => await OnAddLPNButtonClickedAsync());

        /// <summary>
        /// Executed when the <see cref="AddLPNClickCommand"/> is clicked.
        /// </summary>
        /// <returns>The <see cref="Task"/> object representing the asynchronous operation.</returns>
        private async Task OnAddLPNButtonClickedAsync()
        {
            try
            {
                var db = Database.Instance;
                // Uppercased before validation. The ordinal LPN comparisons below rely on every
                // stored value coming through this path.
                LPNEntry = LPNEntry?.ToUpper();

                // Check if CN and LPN are valid before adding to collection
                if (await CNLPNisValidAsync(db))
                {
                    var existingCOModel = GroupedLPNs.FirstOrDefault(i => i.ConsignmentHeader == _currentlySelectedJob.ConsignmentNo);
                    if (existingCOModel != null)
                    {
                        var lpnModel = new LPNModel { LPN = LPNEntry };
                        // CNLPNisValidAsync already rejects LPNs anywhere on this page. This keeps
                        // the group and the memstore from getting the same LPN twice.
                        if (!existingCOModel.Any(x => x.LPN == LPNEntry))
                        {
                            existingCOModel.Add(lpnModel);

                            // A group for this consignment only exists alongside its memstore
                            // entry, because groups are built from or added together with it.
                            Database.Instance.MemStore_LPNs.FirstOrDefault(i => i.Number == _currentlySelectedJob.ConsignmentNo)
                                .LPNs.Add(LPNEntry);
                        }
                    }
                    else
                    {
                        var groupedLpnModel = new GroupedLPNModel
                        {
                            ConsignmentHeader = _currentlySelectedJob.ConsignmentNo
                        };
                        groupedLpnModel.Add(new LPNModel { LPN = LPNEntry });

                        GroupedLPNs.Add(groupedLpnModel);

                        // AddedFromJob makes LoadLinkedLPNs show this group again only when the
                        // page is reopened from the same job.
                        Database.Instance.MemStore_LPNs.Add(new LPNCons
                        {
                            Number = _currentlySelectedJob.ConsignmentNo,
                            LPNs = new List<string> { LPNEntry },
                            AddedFromJob = _currentlySelectedJob.JobNo
                        });
                    }
                    // Log added LPN
                    RestService.LogInformation($"LPN Added - CN:[{_currentlySelectedJob.ConsignmentNo}] - LPN:'{LPNEntry}'");
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        /// <summary>
        /// Loads the linked LPNs and associated Consignment Notes; stored in Database.MemStore_LPNs.
        /// </summary>
        private void LoadLinkedLPNs()
        {
            // MemStore_LPNs is shared across jobs, so entries added from other jobs are skipped.
            foreach (var cons in Database.Instance.MemStore_LPNs)
            {
                // Only show the LPN's that were created/attached from this particular job
                if (cons.AddedFromJob == _currentlySelectedJob.JobNo)
                {
                    var groupedLpnModel = new GroupedLPNModel
                    {
                        ConsignmentHeader = cons.Number
                    };

                    foreach (var item in cons.LPNs)
                    {
                        groupedLpnModel.Add(new LPNModel { LPN = item }) ;
                    }

                    GroupedLPNs.Add(groupedLpnModel);
                }
            }
        }

        /// <summary>
        /// Determines if the LPNEntry value is a valid LPN. The validation is determined by <see cref="Database.IsValidLPNPrefix(string)"/> method
        /// and if the LPN is also a valid SSCC barcode.
        /// <para />
        /// If validation fails the calling function will be halted and a message displayed to the user to indicate what caused the error, if any.
        /// </summary>
        /// <param name="db">The singleton instance of <see cref="Database"/>.</param>
        /// <returns>'True' if the LPN is valid; otherwise 'False'.</returns>
        private async Task<bool> CNLPNisValidAsync(Database db)
        {
            // Checks run in order: empty, then format (skipped when AllowCustomLpnBarcodes), then
            // duplicates on this page, then other consignments. The format check passes if either
            // the prefix is valid or the value is an SSCC barcode.
            bool isValid = true;
            if (string.IsNullOrEmpty(LPNEntry))
            {
                await Application.Current.MainPage.DisplayAlert("Apply License Plate", "License plate number cannot be empty", "OK");
                isValid = false;
            }
            else if (!db.AllowCustomLpnBarcodes && !db.IsValidLPNPrefix(LPNEntry) && !HelperFunctions.IsSSCCBarcode(LPNEntry))
            {
                await Application.Current.MainPage.DisplayAlert("Apply License Plate", $"Scanned license plate {LPNEntry} is not recognised as a valid barcode", "OK");
                isValid = false;
            }
            else
            {
                // Check that the CN and LPN are unique in the current collection
                foreach (var item in GroupedLPNs)
                {
                    foreach (var lpn in item)
                    {
                        if (lpn.LPN == LPNEntry)
                        {
                            isValid = false;
                            break;
                        }
                    }

                    if (!isValid)
                    {
                        await Application.Current.MainPage.DisplayAlert("Apply License Plate", "Scanned license plate is already part of consignment: "
                            + item.ConsignmentHeader + "\n\nTap the LPN to delete it", "OK");
                        break;
                    }
                }

                if (isValid &&
                    db.MemStore_LPNs.Any(lpn => lpn.LPNs.Contains(LPNEntry) && lpn.Number != _currentlySelectedJob.ConsignmentNo))
                {
                    await Application.Current.MainPage.DisplayAlert("Apply License Plate", "Scanned license plate is already part of another consignment", "OK");
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Parses the scanned barcode when the device native scan is performed.
        /// </summary>
        /// <param name="barcode">Unformatted barcode string.</param>
        /// <returns>The <see cref="Task"/> object representing the asynchronous operation.</returns>
        public async Task ParseScannedBarcodeAsync(string barcode)
        {
            try
            {
                if(!string.IsNullOrEmpty(barcode))
                {
                    // Assign the value to LPNEntry and force the 'Add' button
                    LPNEntry = barcode;
                    await OnAddLPNButtonClickedAsync();
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        /// <summary>
        /// Handles the removal of the tapped LPN from the Grouped collection.
        /// </summary>
        /// <param name="selectedLPN">The tapped/selected <see cref="LPNModel"/> value.</param>
        public void OnLPNTapped(LPNModel selectedLPN)
        {
            try
            {
                if ((GroupedLPNs.Count > 0) && (null != selectedLPN))
                {
                    bool removeGroupedCOModel = false;
                    // Placeholder. It is only used when removeGroupedCOModel is set.
                    GroupedLPNModel groupedCOModelToRemove = new();
                    foreach (var groupedCOModel in GroupedLPNs)
                    {
                        foreach (var lpn in groupedCOModel)
                        {
                            if (lpn.LPN == selectedLPN.LPN)
                            {
                                // Remove works by instance, since LPNModel has no equality
                                // override. The break that follows avoids enumerating the modified
                                // group.
                                groupedCOModel.Remove(selectedLPN);

                                // Prepare the entire collection to be deleted if no items remain
                                if (groupedCOModel.Count == 0)
                                {
                                    removeGroupedCOModel = true;
                                    groupedCOModelToRemove = groupedCOModel;
                                }

                                // Remove the LPN from the memstore
                                var lpnCons = Database.Instance.MemStore_LPNs.FirstOrDefault(job => job.Number == groupedCOModel.ConsignmentHeader);
                                // An emptied memstore entry is dropped so it stops blocking
                                // duplicates and isn't reloaded.
                                lpnCons.LPNs.Remove(lpn.LPN);
                                
                                if (lpnCons.LPNs.Count == 0)
                                {
                                    Database.Instance.MemStore_LPNs.Remove(lpnCons);
                                }

                                break;
                            }
                        }
                    }

                    // Removed after the outer loop, because removing from GroupedLPNs while
                    // enumerating it would throw.
                    if (removeGroupedCOModel)
                    {
                        GroupedLPNs.Remove(groupedCOModelToRemove);
                    }
                }
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }
    }


    /// <summary>
    /// Provides the data structure for the multiple LPN collection.
    /// </summary>
    public class LPNModel
    {
        public string LPN { get; set; }
    }

    /// <summary>
    /// Consignment grouped LPN collection model.
    /// </summary>
    public class GroupedLPNModel : ObservableCollection<LPNModel>
    {
        /// <summary>
        /// The collection itself holds the LPNs, and this holds the consignment number for the
        /// group heading.
        /// </summary>
        public string ConsignmentHeader { get; set; }
    }
}
