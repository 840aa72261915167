/*
 * Picks the reason list once, at construction, from the job action controller when it is in use,
 * or else from the database's reasons for the selected job. A tap checks InUse again to choose
 * between the controller's batched send and a single enqueue keyed by the selected job id, then
 * pops the page.
 */
using System.Collections.Generic;
using WelveRio.Misc;
using WelveRio.SQLiteEx;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Lists the notify reasons for the selected job(s). Tapping one queues the notify message and
    /// closes the page: one message per job opened singly, one batched message for a multi-selection.
    /// </summary>
    public class SelectNotifyReasonViewModel : BaseViewModel
    {
        private RelayCommand<DBNotifyReason> _onNotifyReasonRowTappedCommand;

        public SelectNotifyReasonViewModel()
        {
            NotifyReasons = JobActionController.Instance.InUse
                ? JobActionController.Instance.AvailableNotifyReasons
                : Database.Instance.SelectedJobNotifyReasons;
        }

        public List<DBNotifyReason> NotifyReasons { get; }

        /// <summary>
        /// Built on first read and reused, so every binding sees one command instance.
        /// </summary>
        public RelayCommand<DBNotifyReason> OnNotifyReasonRowTappedCommand =>
            _onNotifyReasonRowTappedCommand ??= new RelayCommand<DBNotifyReason>(OnNotifyReasonRowTapped);

        private async void OnNotifyReasonRowTapped(DBNotifyReason reason)
        {
            if (reason == null)
                return;

            try
            {
                if (JobActionController.Instance.InUse)
                    JobActionController.Instance.SendMultiNotifyReason(reason.Description);
                else
                    RestService.EnqueueConsignmentNotifyMessage(Database.Instance.SelectedJobId, reason.Description);

                // The pop follows the send, so if sending throws, the catch skips it and the page
                // stays open.
                await App.NavigationPopAsync();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(SelectNotifyReasonViewModel)}.{nameof(OnNotifyReasonRowTapped)}"));
            }
        }
    }
}
