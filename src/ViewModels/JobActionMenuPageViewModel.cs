/*
 * Builds, once in its constructor, the ordered list of action labels shown on the job action menu.
 * In batch mode (JobActionController in use) it offers Arrive, Notify, an optional Futile and
 * Complete. For a single job the items depend on the current leg's arrival and return state and on
 * Database settings. Job Message and the barcode and LPN items are appended in both modes.
 */
using WelveRio.Misc;
using WelveRio.UIClasses;
using VELVATRO.DTO;
using VELVATRO.DTO.WelveRio;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.ViewModels
{
    public class JobActionMenuPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Built only in the constructor and not observable, so later changes to job state or
        /// settings show up only in a new view model.
        /// </summary>
        public List<JobActionMenuItem> MenuItems => _menuItems;

        readonly List<JobActionMenuItem> _menuItems = new List<JobActionMenuItem>();

        public JobActionMenuPageViewModel()
        {
            Database db = Database.Instance;
            if (JobActionController.Instance.InUse)
            {
                //Arrive is always available
                _menuItems.Add(new JobActionMenuItem("Arrive"));
                //Notify is always available
                _menuItems.Add(new JobActionMenuItem("Notify"));
                //Futile is available if the controller allows it and futile is not disallowed
                if (JobActionController.Instance.FutileAvailable && !db.DisallowFutile)
                {
                    _menuItems.Add(new JobActionMenuItem("Futile"));
                }
                //Complete is always available
                _menuItems.Add(new JobActionMenuItem("Complete"));
            }
            else
            {
                // A job must exist at SelectedJobId and have a current leg, because currentLeg is
                // used without a null check.
                AllocatedJob job = db.JobByConsignmentId(db.SelectedJobId);
                HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver currentLeg, out _);
                if (!currentLeg.IsArrived)
                {
                    _menuItems.Add(new JobActionMenuItem("Arrive"));
                }
                _menuItems.Add(new JobActionMenuItem("Notify"));
                if (db.CaptureFridgeTemps)
                {
                    _menuItems.Add(new JobActionMenuItem("Fridge Temp"));
                }
                _menuItems.Add(new JobActionMenuItem("Take Photo"));
                // Futile is hidden on a return leg (ReturnOption not None), so a leg created by a
                // futile delivery cannot itself be futiled.
                if (currentLeg.ReturnOption == FutileReason.ReturnOptions.None && !db.DisallowFutile)
                {
                    _menuItems.Add(new JobActionMenuItem("Futile"));
                }
                // Complete appears unless arrival is forced and the leg has not arrived yet.
                if (!Database.Instance.ForceArrivalBeforeCompletion || currentLeg.IsArrived)
                {
                    _menuItems.Add(new JobActionMenuItem("Complete"));
                }
            }
            _menuItems.Add(new JobActionMenuItem("Job Message"));
            if (db.SmartSCANEnabled)
            {
                _menuItems.Add(new JobActionMenuItem("Scan Barcodes"));
                // Apply LPN requires LPNs not linked to detail lines, licence plate management on,
                // and at least one freight LPN prefix.
                if (!db.LinkLPNsToDetailLinesEnabled && db.IsLicensePlateManagementOn && db.FreightLPNPrefixList.Any())
                {
                    _menuItems.Add(new JobActionMenuItem("Apply LPN"));
                }
            }
        }
    }
}
