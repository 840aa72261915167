/*
 * Holds the grouped job summaries for the grouping page and re-queries them when the allocated
 * jobs list changes or the app theme changes. Registration uses StrongReferenceMessenger, which
 * keeps this object alive until StopListeningForMessages unregisters both handlers.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.UIClasses;
using System.Collections.Generic;

namespace WelveRio.ViewModels
{
    public class JobGroupingPageViewModel : BaseViewModel, IMessageListener
    {
        public List<SummaryGroupedJob> GroupedJobsList { get; private set; }

        public JobGroupingPageViewModel()
        {
            GroupedJobsList = Database.Instance.GetSummaryGroupedJobs();

            //Sign up for any changes to AllocatedJobs
            StrongReferenceMessenger.Default.Register<WelveRio.Messages.NotifyDatabasePropertyChangedEvent>(this, (r, m) =>
            {
                // Only changes to the allocated jobs field trigger a reload. Other database
                // property changes are ignored.
                if (m.PropertyName == "_allocatedJobsList")
                {
                    RefreshListLocally();
                }
            });

            StrongReferenceMessenger.Default.Register<AppThemeChanged>(this, (r, m) =>
            {
               RefreshListLocally();
            });
        }

        public void StopListeningForMessages()
        {
            StrongReferenceMessenger.Default.Unregister<NotifyDatabasePropertyChangedEvent>(this);
            StrongReferenceMessenger.Default.Unregister<AppThemeChanged>(this);
        }

        private void RefreshListLocally()
        {
            // The list is replaced rather than edited and notification is raised by hand, because
            // a plain List gives bindings no change events.
            GroupedJobsList = Database.Instance.GetSummaryGroupedJobs();
            OnPropertyChanged(nameof(GroupedJobsList));
        }
    }
}
