/*
 * Supports the linehaul job detail page: loads one manifest's job from the Database singleton and
 * maps it to a UI detail object. It exposes a fixed column layout and commands that pass that
 * object to LinehaulHelperFunctions or switch to the MyPUD menu page. LoadLinehaulJobDetail has to
 * run before the trip or arrive commands are used, because LinehaulJob is null until then.
 */
using Command = Microsoft.Maui.Controls.Command;
using System;
using System.ComponentModel;
using System.Windows.Input;
using WelveRio.UIClasses;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using WelveRio.Misc;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Linehaul Job View Model.
    /// Supports the LinehaulJobDetailPage.xaml
    /// </summary>
    internal class LinehaulJobViewModel : BaseViewModel, INotifyPropertyChanged, IViewModelHasActivityIndicator
    {
        /// <summary>
        /// The platform is read once, when the type is first initialized.
        /// </summary>
        private static readonly bool _isAndroid = DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android;
        /// <summary>
        /// Five star-sized columns, shared by every instance. On Android the weights total 101, so
        /// the first column gets 16/101 of the width. Elsewhere they total 105, giving it 18/105.
        /// </summary>
        private static readonly ColumnDefinitionCollection _pickupDeliveryColumns = new ColumnDefinitionCollection()
        {
            new ColumnDefinition(){Width = new GridLength(_isAndroid ? 16 : 18, GridUnitType.Star)},
            new ColumnDefinition(){Width = new GridLength(_isAndroid ? 20 : 23, GridUnitType.Star)},
            new ColumnDefinition(){Width = new GridLength(_isAndroid ? 30 : 28, GridUnitType.Star)},
            new ColumnDefinition(){Width = new GridLength(_isAndroid ? 20 : 20, GridUnitType.Star)},
            new ColumnDefinition(){Width = new GridLength(_isAndroid ? 15 : 16, GridUnitType.Star)}
        };

        public ColumnDefinitionCollection PickupDeliveryColumns => _pickupDeliveryColumns;

        private UILinehaulJobDetail _linehaulJob;
        public UILinehaulJobDetail LinehaulJob => _linehaulJob;

        /// <summary>
        /// Does no loading; the job is supplied later through LoadLinehaulJobDetail.
        /// </summary>
        public LinehaulJobViewModel() { }


        public ICommand CommenceTripCommand => _commenceTripCommand ??= new Command(async () =>
        {
            await OnCommenceTripAsync();
        });
        private ICommand _commenceTripCommand;


        public ICommand ViewMyPUDCommand => _viewMyPUDCommand ??= new Command(OnViewMyPUD);
        private ICommand _viewMyPUDCommand;


        public ICommand ArriveManifestCommand => _arriveManifestCommand ??= new Command(async () =>
        {
            await OnArriveManifestAsync();
        });
        private ICommand _arriveManifestCommand;


        /// <summary>
        /// A plain auto-property, so assigning it raises no change notification from this class.
        /// </summary>
        public bool ShowActivityIndicator { get; set; }


        /// <summary>
        /// Load the selected job into the Linehaul Job Details page
        /// </summary>
        /// <param name="manifestId">The manifest ID for the selected job to load</param>
        public void LoadLinehaulJobDetail(int manifestId)
        {
            var db = Database.Instance;
            // Replaces any previously loaded job; no change notification is raised for
            // LinehaulJob.
            var linehaulJob = WelveRio.Misc.LinehaulHelperFunctions.MapDBLinehaulJobToUIDetail(db.GetLinehaulJob(manifestId));
            _linehaulJob = linehaulJob;
        }


        private async System.Threading.Tasks.Task OnCommenceTripAsync()
        {
            await WelveRio.Misc.LinehaulHelperFunctions.CommenceTripAsync(LinehaulJob);
        }


        private void OnViewMyPUD()
        {
            App.SelectMenuPage(MenuItem.MyPUD);
        }


        private async System.Threading.Tasks.Task OnArriveManifestAsync()
        {
            await WelveRio.Misc.LinehaulHelperFunctions.ArriveManifestAsync(LinehaulJob, true);
        }
    }
}
