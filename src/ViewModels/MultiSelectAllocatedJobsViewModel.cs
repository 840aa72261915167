/*
 * Loads the database's multi-select job list for a view and reloads it when the allocated-jobs
 * database field or the app theme changes. After each reload it raises a property change so
 * bindings see the new list. Selected consignment ids are computed on each read from the current
 * list's Selected flags. The strong messenger keeps both handlers alive until
 * StopListeningForMessages is called.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.UIClasses;

namespace WelveRio.ViewModels;

public class MultiSelectAllocatedJobsViewModel : BaseViewModel, IMessageListener
{
    public List<UIMultiSelectJob> CurrentList { get; private set; }

    public List<int> SelectedConsignmentIds => CurrentList.Where (j => j.Selected).Select (j => j.ConsignmentId).ToList();

    public MultiSelectAllocatedJobsViewModel()
    {
        CurrentList = Database.Instance.GetMultiSelectJobs();
        
        // Register for notifications when the database field for allocated jobs changes
        StrongReferenceMessenger.Default.Register<NotifyDatabasePropertyChangedEvent>(this, (r, m) =>
        {
            if (m.PropertyName == "_allocatedJobsList")
            {
                RefreshListLocally();
            }
        });
        
        // Register for notifications when the app theme changes
        StrongReferenceMessenger.Default.Register<AppThemeChanged>(this, (r, m) =>
        {
            RefreshListLocally();
        });
    }

    public void StopListeningForMessages()
    {
        StrongReferenceMessenger.Default.Unregister <NotifyDatabasePropertyChangedEvent>(this);
        StrongReferenceMessenger.Default.Unregister <AppThemeChanged>(this);
    }

    private void RefreshListLocally()
    {
        // The list is replaced rather than changed in place, so without this property change
        // bindings would keep showing the old list.
        CurrentList = Database.Instance.GetMultiSelectJobs();
        OnPropertyChanged (nameof (CurrentList));
    }
}
