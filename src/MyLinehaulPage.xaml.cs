/*
 * Shows linehaul jobs bound to the injected view model and loads them once on first appearance.
 * Each time it appears, it applies a status update for the manifest recorded in a shared static
 * helper field. It then clears that field. Tapping a row opens that job's page.
 */
using WelveRio.Misc;
using WelveRio.UIClasses;
using WelveRio.ViewModels;

namespace WelveRio
{
    public partial class MyLinehaulPage : ContentPage
    {
        MyLinehaulViewModel _viewModel;
        bool _firstAppearance = true;
        bool _isSwiping = false;

        public MyLinehaulPage(MyLinehaulViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = _viewModel = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Later appearances, such as returning from a job page, skip the full refresh.
            if (_firstAppearance)
            {
                _viewModel.TriggerRefresh();
                _firstAppearance = false;
            }

            if (!LinehaulHelperFunctions.LastActionedManifestId.HasValue)
                return;

            _viewModel.UpdateJobStatus(LinehaulHelperFunctions.LastActionedManifestId.Value);
            // Clearing stops the same update from running again on the next appearance.
            LinehaulHelperFunctions.LastActionedManifestId = null;
        }

        private async void GridTapGestureRecognizer_TappedAsync(object sender, TappedEventArgs e)
        {
            // Taps whose parameter is not a job summary are ignored.
            if (e.Parameter is UILinehaulJobSummary job)
            { 
                await App.NavigationPushAsync(new LinehaulJobPage(job.ManifestId));
            }
        }
    }
}
