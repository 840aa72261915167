using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.ViewModels.CellViewModels;
using WelveRio.ViewModels.Interfaces;
using WelveRio.Views.Popups;

namespace WelveRio;

public partial class JobNumberViewCell : ViewCell
{
    /// <summary>
    /// The row cell for a job. It relays messages to its JobNumberCellModel and saves the picker
    /// choices on the app.
    /// </summary>
    public JobNumberViewCell()
    {
      
        InitializeComponent();

        // This is the only way I have found to keep this cell updated with the parent.  
        if (MediaImplementation.MediaImplementation.IsDataCollection() == false)
        {
            // Picker choices are copied to the app only when the pickers unload, and never while
            // data collection is active.
            Picker1.Unloaded += OnPickerUnloaded;
            Picker2.Unloaded += OnPickerUnloaded;
        }

        // To avoid multiple registrations per app run
        var messagesAlreadyRegistered = false;
        if (Application.Current is App app)
        {
            // Every cell registers for its own messages. Only the first cell built in an app run
            // may create the data collect messages.
            messagesAlreadyRegistered = app.messagesRegistered == true;
            app.messagesRegistered = true;
        }

        // Handle incoming messages
        WeakReferenceMessenger.Default.Register<JobNumberCellReloadMessage>(this,
            (r, m) => ReloadCell((int)m.Value));

        WeakReferenceMessenger.Default.Register<JobNumberCellDeleteRowMessage>(this,
            (r, m) => DeleteRow((int)m.Value));

        WeakReferenceMessenger.Default.Register<JobNumberCellHasPopupOverlayMessage>(
            this, (r, m) => TogglePopupOverlay((int)m.Value));

        WeakReferenceMessenger.Default.Register<EnterCellLoopHandlerMessage>(
            this, (r, m) => EnterCellLoopHandler(m.Value));


        // If the data collect dialog is already open (which it will be in the job screen)
        // then it will be important that those messages are registered too
        if (Application.Current is not App app2)
            return;
        if (app2.DataCollect != null && !messagesAlreadyRegistered)
        {
            // Data collect messages must also exist when this cell is created while the data
            // collect dialog is already open.
            app2.CreateDataCollectMessages();
        }
    }

    private void OnPickerUnloaded(object? sender, EventArgs eventArgs)
    {
        if(Application.Current is not App app)
            return;

        // Both values are null when nothing is selected or the item is not a string.
        app.TempCashCollectedString = Picker1.SelectedItem as string;
        app.ViewCellPicker2String = Picker2.SelectedItem as string;

        // A "Card" or "Other" choice in the first picker overrides the second picker's value. Any
        // other first choice, including null, leaves the second picker's own selection stored.
        app.ViewCellPicker2String = app.TempCashCollectedString switch
        {
            // When in a cell and editing a chargeto/cash/dg it cannot then excute the others
            "Other" => "Other",
            "Card" => "Card",
            _ => app.ViewCellPicker2String
        };
    }

    private readonly List<string> TelephoneTypeList =
    [
        "Landline",
        "Mobile",
        "Fax",
        "Alternative",
        "Cancel"
    ];

    private async void EnterCellLoopHandler(bool value)
    {
        // When these fields are triggered the Parent will be
        // updated in an async manner. This means that cells loaded
        // during that update can trigger loops. Adding this bool stops that
        if (value == true)
        {
            // Each true message adds the handler again, so two true messages in a row make it run
            // twice per binding change. One false message removes only one of those subscriptions.
            BindingContextChanged += BindingContextChangedEvent;
        }
        else
        {
            BindingContextChanged -= BindingContextChangedEvent;
        }
    }

    private void TogglePopupOverlay(int row)
    {

        // Any row number toggles this cell's overlay, because the row argument is not compared
        // with RowIndex.
        if (BindingContext is not JobNumberCellModel model)
            return;

        // A null flag counts as closed, so toggling it opens the overlay.
        model.PopupOverlayIsOpen = model.PopupOverlayIsOpen != true;

    }

    private void DeleteRow(int row)
    {
        if (BindingContext is not JobNumberCellModel model)
            return;

        // Only the cell whose RowIndex matches clears itself. Every other cell ignores the
        // message.
        if (row != model.RowIndex)
            return;

        // Begin the chain of events to close the open popup
        WeakReferenceMessenger.Default.Send(new CloseAnyOpenPopupOverlayMessage());


        // Raise these events to get any valuemodels to update
        model.SenderReference = string.Empty;
        // Each value is cleared before its visibility flag so that bound views see the empty text
        // and then hide.
        model.IsSenderReferenceVisible = false;

        model.ReceiverReference = string.Empty;
        model.IsReceiverReferenceVisible = false;

        model.GeneralInstructions = string.Empty;
        model.IsGeneralInstructionsVisible = false;

        model.RunsheetTime = string.Empty;
        model.IsRunsheetTimeVisible = false;

        model.DeliveryRequested = string.Empty;
        model.IsDeliveryRequestedVisible = false;

        model.ShowSubbieCommission = false;
        model.SubbieCommission = string.Empty;

        // Send message to ViewJobsPageModel to update collection
        WeakReferenceMessenger.Default.Send(new DeleteRowViewJobsPageModelMessage(model.RowIndex));
    }

    private void ReloadCell(int cellToUpdate)
    {
        // A value of -1 refreshes every cell that receives the message, whatever its RowIndex.
        if (BindingContext is not JobNumberCellModel model)
            return;
        
        // For some reason the correct RowIndex or cell index isn't always passed through
        // so for now we send int -1 to update all cells

        if (cellToUpdate != model.RowIndex && cellToUpdate != -1)
            return;

        // Raise these events to get any valuemodels to update
        OnPropertyChanged(nameof(model.RowIndex));
        // These notifications are raised on the cell, not on the model, so they reach only
        // bindings that listen to the cell.
        OnPropertyChanged(nameof(model.ReadyAt));
        OnPropertyChanged(nameof(model.ReadyAtColour));
        OnPropertyChanged(nameof(model.IsFood));
        OnPropertyChanged(nameof(model.RunsheetTime));
        OnPropertyChanged(nameof(model.IsRunsheetTimeVisible));
        OnPropertyChanged(nameof(model.JobNumber));
        OnPropertyChanged(nameof(model.SenderReference));
        OnPropertyChanged(nameof(model.IsSenderReferenceVisible));
        OnPropertyChanged(nameof(model.ReceiverReference));
        OnPropertyChanged(nameof(model.IsReceiverReferenceVisible));
        OnPropertyChanged(nameof(model.DeliveryRequested));
        OnPropertyChanged(nameof(model.IsDeliveryRequestedVisible));
        OnPropertyChanged(nameof(model.HasWindowOrTimeslot));
        OnPropertyChanged(nameof(model.HasWindow));
        OnPropertyChanged(nameof(model.WindowHours));
        OnPropertyChanged(nameof(model.HasTimeslot));
        OnPropertyChanged(nameof(model.HasBookingReference1));
        OnPropertyChanged(nameof(model.TimeslotBookingReference1));
        OnPropertyChanged(nameof(model.ReadyAtColour));
        OnPropertyChanged(nameof(model.HasBookingReference2));
        OnPropertyChanged(nameof(model.TimeslotBookingReference2));
        OnPropertyChanged(nameof(model.ReadyAtColour));
        OnPropertyChanged(nameof(model.IsGeneralInstructionsVisible));
        OnPropertyChanged(nameof(model.GeneralInstructions));
        OnPropertyChanged(nameof(model.ServiceCode));
        OnPropertyChanged(nameof(model.CloseTime));
        OnPropertyChanged(nameof(model.IsCashJob));
        OnPropertyChanged(nameof(model.CashDescription));
        OnPropertyChanged(nameof(model.CashToCollect));
        OnPropertyChanged(nameof(model.CashCollected));
        OnPropertyChanged(nameof(model.CashCardCollectedPaid));
        OnPropertyChanged(nameof(model.ShowSubbieCommission));
        OnPropertyChanged(nameof(model.SubbieCommission));
        OnPropertyChanged(nameof(model.HasDG));
        OnPropertyChanged(nameof(model.DGList));
        OnPropertyChanged(nameof(model.IsChargeToVisible));
        OnPropertyChanged(nameof(model.ChargeTo));

    }


}
