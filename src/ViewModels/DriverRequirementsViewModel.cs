/*
 * Lists the driver's requirements during login and lets the driver accept them. The constructor
 * turns each database requirement into a DriverRequirementsModel whose text combines the
 * description, the status and a dd/MM/yyyy expiry, coloured red when expired. The accept command
 * marks the login check list accepted and shows the next login process page.
 */
using WelveRio.Resources;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using VELVATRO.DTO;
using System.Windows.Input;
using Colors = Microsoft.Maui.Graphics.Colors;
using Command = Microsoft.Maui.Controls.Command;

namespace WelveRio.ViewModels;

/// <summary>
/// Read-only display row; ExpiryTextColor falls back to AppResources.DefaultTextColor for
/// requirements that have not expired.
/// </summary>
public class DriverRequirementsModel
{
    public DriverRequirementsModel(string description, bool expired)
    {
        Description = description;
        ExpiryTextColor = expired ? Colors.Red : AppResources.DefaultTextColor;
    }

    public string Description { get; }
    public Color ExpiryTextColor { get; }
}

public class DriverRequirementsViewModel : BaseViewModel, INotifyPropertyChanged
{
    private ICommand _acceptClickCommand;
    private ObservableCollection<DriverRequirementsModel> _driverRequirementsCollection = new();

    public DriverRequirementsViewModel()
    {
        // Any failure while reading requirements is logged, and the collection keeps the rows
        // added before the failure.
        try
        {
            Database.Instance.DriverRequirements.ForEach(requirement =>
            {
                var isExpired = requirement.Expired;
                DriverRequirementsCollection.Add(new DriverRequirementsModel($"{requirement.Description}\nStatus: {requirement.Status} \nExpiry: {requirement.Expiry:dd/MM/yyyy}", isExpired));
            });
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName(".ctor"));
        }
    }
    public ObservableCollection<DriverRequirementsModel> DriverRequirementsCollection
    {
        get => _driverRequirementsCollection;
        set => SetProperty(ref _driverRequirementsCollection, value);
    }       

    public ICommand AcceptClickCommand
    {
        get
        {
            return _acceptClickCommand ??= new Command(OnAcceptButtonClicked);
        }
    }
    /// <summary>
    /// async void because it is a Command handler; exceptions are caught and logged here since
    /// nothing awaits it.
    /// </summary>
    private async void OnAcceptButtonClicked()
    {
        try
        {
            Database.Instance.SetLoginCheckListAccepted();
            await HelperFunctions.ShowNextLoginProcessPageAsync();
        }
        catch (Exception ex)
        {
            RestService.LogError(ex, HelperFunctions.GetCallerName("OnAcceptButtonClicked"));
        }
    }
}
