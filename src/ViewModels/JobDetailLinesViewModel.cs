/*
 * Turns the selected job's detail lines into cell view models kept in
 * Database.Instance.SelectedJobDetailLines. The same shared collection is read by the futile
 * reasons screen. Also manages futile selection mode. ActionCommand toggles the mode with a clean
 * selection, and FutileButtonCommand opens the reasons page only once at least one line is
 * Selected. GenerateJobDetailLines must run before the list shows anything.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelveRio.ViewModels.CellViewModels;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;

using System.Windows.Input;

namespace WelveRio.ViewModels
{
    public class JobDetailLinesViewModel : BaseViewModel
    {
        /// <summary>
        /// The tonnes format (two decimals) is also used for pallet spaces and cube. The kgs format
        /// has no decimals.
        /// </summary>
        private const string _TONNES_SUFFIX = "t";
        private const string _KGS_SUFFIX = "kgs";
        private const string _TONNES_FORMAT = "F2";
        private const string _KGS_FORMAT = "F0";

        private ICommand _actionCommand;
        private ICommand _futileButtonCommand;

        /// <summary>
        /// Exposes the shared database collection instead of a copy, so Selected flags set here are
        /// the ones the futile handler reads.
        /// </summary>
        public ObservableCollection<DetailLineCellViewModel> JobDetailLines => Database.Instance.SelectedJobDetailLines;

        /// <summary>
        /// Rebuilding replaces every cell object, which drops existing Selected flags along with
        /// the old cells.
        /// </summary>
        public void UpdateTemperaturesOnDetailLines()
        {
            GenerateJobDetailLines();
            // Clears any selection on the rebuilt lines; FutileMode is left as it is.
            DeselectLines();
        }

        public bool FutileButtonVisible => !Database.Instance.DisallowFutile;

        /// <summary>
        /// Stored in the Database, so the mode persists across instances of this view model. Change
        /// notification is raised only when the value actually differs.
        /// </summary>
        public bool FutileMode
        {
            get => Database.Instance.FutileMode;
            set
            {
                if (Database.Instance.FutileMode != value)
                {
                    Database.Instance.FutileMode = value;
                    OnPropertyChanged(nameof(FutileMode));
                }
            }
        }

        public ICommand ActionCommand
        {
            get => _actionCommand ?? (_actionCommand = new Command(ResetSelectedLines));
        }

        /// <summary>
        /// Selection is cleared before toggling, so entering or leaving futile mode always starts
        /// with no lines selected.
        /// </summary>
        private void ResetSelectedLines()
        {
            DeselectLines();
            FutileMode = !FutileMode;
        }

        private void DeselectLines()
        {
            foreach (var lineModel in JobDetailLines.Where(f => f.Selected == true))
            {
                lineModel.Selected = false;
            }
        }

        public ICommand FutileButtonCommand
        {
            get => _futileButtonCommand ?? (_futileButtonCommand = new Command(async () =>
            {
                // Stops before navigation when nothing is selected, because the reasons page would
                // otherwise futile the whole job.
                if (!JobDetailLines.Any(f => f.Selected == true))
                {
                    await App.Current.MainPage.DisplayAlert("Futile", "No detail lines have been selected", "OK");
                    return;
                }

                await App.NavigationPushAsync(new FutileReasonsPage());
                // Runs after the push completes, so the -2 index is applied to a stack that
                // already contains FutileReasonsPage.
                App.RemovePageFromNavigationStack(-2);
            }));
        }

        /// <summary>
        /// Clears and refills the shared collection from the selected job. If anything throws, the
        /// error is reported and the list may be left partly filled. The finally block always
        /// raises a change for JobDetailLines.
        /// </summary>
        public void GenerateJobDetailLines()
        {
            try
            {
                Database database = Database.Instance;
                // Read once per rebuild. Line weights are treated as tonnes and scaled when
                // kilograms are wanted.
                bool inKgs = database.LoginResponse.WeightAsKg;

                AllocatedJob job = database.JobByConsignmentId(database.SelectedJobId);
                database.SelectedJobDetailLines.Clear();
                foreach (JobDetailLine line in job.JobDetailLines)
                {
                    var model = new DetailLineCellViewModel() { LineID = line.LineId };
                    // Blank parts are dropped before joining. For example, line number "3" with no
                    // line receiver and job receiver "North" gives "3 - North", and if both parts
                    // are blank the header is empty.
                    model.ConsignmentHeader = string.Join(" - ", new string[]
                    {
                        line.ConsignmentDetailLineNo,
                        !string.IsNullOrWhiteSpace(line.ReceiverName) ? $"{line.ReceiverName} ({line.Dest})" : job.Receiver?.Name
                    }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

                    // For example, group "chilled" with product "milk" gives "CHILLED (MILK)".
                    // Product only gives " (MILK)" with a leading space.
                    model.ProductHeader = (!string.IsNullOrWhiteSpace(line.FreightProductGroup) ? line.FreightProductGroup.ToUpper() : "") +
                        (!string.IsNullOrWhiteSpace(line.FreightProduct) ? $" ({line.FreightProduct.ToUpper()})" : "");

                    // With no product info, the description is folded into the header, so the
                    // separate description stays hidden.
                    if (string.IsNullOrWhiteSpace(model.ProductHeader))
                    {
                        string unit = line.Unit;
                        string unitGroup = line.UnitGroup;
                        bool hasDescription = !string.IsNullOrWhiteSpace(line.Description);

                        model.ShowDescription = false;
                        if (!string.IsNullOrWhiteSpace(unit) && !string.IsNullOrWhiteSpace(unitGroup))
                        {
                            // For example, description "Boxes" with unit "CTN" and group "PLT"
                            // gives "Boxes [CTN / PLT]".
                            model.ProductHeader =
                                $"{(hasDescription ? $"{line.Description} " : "")}" +
                                $"[{unit} / {unitGroup}]";
                        }
                        else if (!string.IsNullOrWhiteSpace(unit))
                        {
                            model.ProductHeader =
                            (hasDescription ? $"{line.Description} " : "") +
                            $"[{unit}]";
                        }
                        else if (!string.IsNullOrWhiteSpace(unitGroup))
                        {
                            model.ProductHeader =
                                $"{(hasDescription ? $"{line.Description} " : "")}" +
                                $"[{unitGroup}]";
                        }
                        else if (hasDescription)
                        {
                            model.ProductHeader = line.Description;
                        }
                        else
                        {
                            // Used when the line has no product, unit, group or description at
                            // all.
                            model.ProductHeader = "PALLET";
                        }
                    }
                    else
                    {
                        //Do not show as may prefer to hide description if we have to show Header and/or item qty for clarity and/or ux
                        model.ShowDescription = !string.IsNullOrWhiteSpace(line.FreightProductGroup);
                        // When FreightProductGroup is blank the description is cleared, so a
                        // product-only header shows no description.
                        model.Description = model.ShowDescription ? line.Description : "";
                    }

                    if (!string.IsNullOrWhiteSpace(line.Ref))
                    {
                        // The reference is appended in brackets to whatever UnitName already
                        // holds.
                        model.UnitName += $" ({line.Ref})";
                    }

                    model.PalletSpaces = line.PltSpaces.ToString(_TONNES_FORMAT);
                    model.Quantity = line.Qty;
                    model.ItemQuantity = line.ItemQty;
                    model.CubeValue = string.Concat(line.Cube.ToString(_TONNES_FORMAT), "m³");
                    
                    string weightFormat;
                    string weightSuffix;
                    int weightMultiplier;

                    if (!inKgs)
                    {
                        weightFormat = _TONNES_FORMAT;
                        weightSuffix = _TONNES_SUFFIX;
                        weightMultiplier = 1;
                    }
                    else
                    {
                        weightFormat = _KGS_FORMAT;
                        weightSuffix = _KGS_SUFFIX;
                        weightMultiplier = 1000;
                    }

                    model.WeightLabel = $"Weight:";
                    // For example, a weight of 1.5 shows as "1.50t", or as "1500kgs" when
                    // WeightAsKg is set.
                    model.WeightValue = (line.Weight * weightMultiplier).ToString(weightFormat) + weightSuffix;
                    //Containers with a tare weight show the weight as gross weight along with the tare weight
                    if (job.ContainerInfo?.TareWeightTonnes != null)
                    {
                        model.WeightLabel = $"Gross Weight:";
                        // The tare uses the same unit, scale and format as the gross weight, so
                        // the two values can be compared directly.
                        model.TareWeightValue = (job.ContainerInfo.TareWeightTonnes.Value * weightMultiplier).ToString(weightFormat) + weightSuffix;
                    }

                    model.DimensionsValue = line.LWD;
                    model.UNNumber = line.UnNo;
                    model.DGCode = line.DgCode;
                    if (!string.IsNullOrWhiteSpace(line.Ref))
                    {
                        model.DetailRefShow = true;
                        model.DetailRef = line.Ref;
                    }
                    else
                    {
                        model.DetailRefShow = false;
                    }

                    if (!string.IsNullOrWhiteSpace(line.UnNo) || !string.IsNullOrWhiteSpace(line.DgCode))
                    {
                        // "Auto" lets the dangerous goods row size to its content, while "0"
                        // collapses it.
                        model.DGRowHeight = "Auto";
                        model.HasDG = true;
                    }
                    else
                    {
                        model.DGRowHeight = "0";
                        model.HasDG = false;
                    }

                    // Zero in both probes means no temperature range. When either is non-zero,
                    // both flags are set and both values are shown.
                    if (line.MinTempProbe != 0 || line.MaxTempProbe != 0)
                    {
                        model.HasMinTempProbe = true;
                        model.MinTempProbe = line.MinTempProbe;
                        model.HasMaxTempProbe = true;
                        model.MaxTempProbe = line.MaxTempProbe;
                    }
                    else
                    {
                        model.HasMinTempProbe = false;
                        model.HasMaxTempProbe = false;
                    }

                    var barcodedDetailLines = HelperFunctions.GetConsignmentBarcodedPackagesForDetailLine(job, line).ToList();
                    var inMemoryDetailLines = HelperFunctions.GetInMemoryLpnsForConsignmentDetailLine(job, line).ToList();
                    // Barcodes from stored packages and in-memory LPNs are unioned, so duplicates
                    // count once. For example, {A, B} and {B, C} give 3.
                    var lpnQuantity = barcodedDetailLines
                        .Select(lpn => lpn.Barcode)
                        .Union(inMemoryDetailLines
                            .Select(lpn => lpn.Barcode)
                        )
                        .Count();
                    model.LpnQuantity = lpnQuantity;
                    database.SelectedJobDetailLines.Add(model);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, HelperFunctions.CrashesExtra("JobActionViewModel.ActionCommand"));
            }
            finally
            {
                // Runs on both success and failure, so the view always re-reads the collection.
                OnPropertyChanged(nameof(JobDetailLines));
            }
        }
    }
}
