/*
 * Lets the user choose a freight product group and product for one detail line of an allocated
 * job, and writes that choice back. The constructor builds a view model from the job and binds it
 * before the XAML loads. Saving changes the line object in place and asks any open job details,
 * job and LPN pages to refresh. It then records the choice in an in-memory store and closes the
 * page. Each handler logs exceptions instead of rethrowing them.
 */
using WelveRio;
using WelveRio.SQLiteEx;
using WelveRio.ViewModels;
using VELVATRO.DTO;
using Microsoft.Maui.Controls;
using System;

namespace WelveRio
{
    public partial class DetailLineEditPage : ContentPage
    {
        private readonly AllocatedJob _selectedJob;
        private readonly JobDetailLine _jobDetailLine;
        private readonly DetailLineEditViewModel _viewModel;

        public DetailLineEditPage(AllocatedJob job, JobDetailLine detailLine)
        {
            try
            {
                _selectedJob = job;
                _jobDetailLine = detailLine;
                BindingContext = _viewModel = new DetailLineEditViewModel(job);
                InitializeComponent();
                Title = "Edit Detail Line";
            }
            catch (Exception e)
            {
                RestService.LogError(e, HelperFunctions.GetCallerName());
            }
        }
        public async void SaveButtonPress(object sender, EventArgs e)
        {
            // Taps from anything other than a Button are ignored; the cast also supplies the
            // button that is disabled while saving.
            if (!(sender is Button button))
            {
                return;
            }
            try
            {
                DBFreightProduct freightProductGroup = _viewModel.SelectedFreightProductGroup;
                DBFreightProduct freightProduct = _viewModel.SelectedFreightProduct;
                // The button is disabled before any change is made, and the finally block enables
                // it again whether the save succeeds or fails.
                button.IsEnabled = false;

                // If no group is selected, this line throws, the error is logged and the page
                // stays open. If only the product is missing, the group name has already been
                // written when the next line throws.
                _jobDetailLine.FreightProductGroup = freightProductGroup.Name;
                _jobDetailLine.FreightProduct = freightProduct.Name;
                _jobDetailLine.TemperatureReadingRequired = true;
                OnPropertyChanged("ProductHeader");
                App.FindOpenJobDetailsPage()?.UpdateTemperaturesOnDetailLines();
                App.FindOpenJobPageModel()?.RegenerateFreightSummary(_selectedJob);
                DetailLineLPNViewModel detailLineLpnViewModel = App.FindOpenDetailLineLPNPage();
                if (detailLineLpnViewModel != null)
                {
                    // For example, Unit "box", group "Dairy" and product "Milk" give "BOX of DAIRY
                    // (MILK)". A blank Unit falls back to "PALLET", and a blank name drops its
                    // part of the header.
                    detailLineLpnViewModel.ProductHeader = ((!String.IsNullOrWhiteSpace(detailLineLpnViewModel.Unit) ? detailLineLpnViewModel.Unit.ToUpper() : "PALLET") + ((!String.IsNullOrWhiteSpace(freightProductGroup.Name) ? " of " + freightProductGroup.Name.ToUpper() : "")) + ((!String.IsNullOrWhiteSpace(freightProduct.Name) ? " (" + freightProduct.Name.ToUpper() + ")" : "")));
                }
                DetailLineFreightProduct df = new()
                {
                    JobNo = _selectedJob.JobNo,
                    LineID = _jobDetailLine.LineId,
                    FreightProductID = freightProduct.FreightProductID,
                    ProductName = freightProduct.Name,
                    PickedFromConsignmentID = _jobDetailLine.PickedFromConsignmentID,
                    PickedFromDetailLineID = _jobDetailLine.PickedFromDetailLineID
                };
                // Every save adds a new record here.
                Database.Instance.MemStore_DLFP.Add(df);
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
            finally
            {
                button.IsEnabled = true;
            }
        }
        /// <summary>
        /// Closes the page without changing the line or the store.
        /// </summary>
        public async void CancelButtonPress(object sender, EventArgs e)
        {
            try
            {
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }
    }
}
