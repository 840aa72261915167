/*
 * Shows the database's driver messages in a list, with a command that pushes NewDriverMessagePage.
 * The getter re-reads Database.Instance on each access. The constructor listens for
 * NotifyDatabasePropertyChangedEvent and raises a DriverMessages change whenever that property
 * name is reported, so the list refreshes.
 */
using CommunityToolkit.Mvvm.Messaging;
using WelveRio.Messages;
using WelveRio.UIClasses;
using System.Collections.Generic;
using System.ComponentModel;
using Application = Microsoft.Maui.Controls.Application;
using System;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace WelveRio.ViewModels
{
    public class DriverMessagesViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public List<DriverMessage> DriverMessages => Database.Instance.DriverMessages;
        private ICommand _createNewCommand;

        public ICommand CreateNewCommand =>
            _createNewCommand ?? (_createNewCommand =
                new Microsoft.Maui.Controls.Command(async () =>
                    await App.NavigationPushAsync(new NewDriverMessagePage())));
        
        public DriverMessagesViewModel()
        {
            // WeakReferenceMessenger holds this recipient weakly, so the registration alone does
            // not keep the view model alive.
            WeakReferenceMessenger.Default.Register<NotifyDatabasePropertyChangedEvent>(this, (r, m) =>
            {
                if (m.PropertyName == nameof(DriverMessages))
                    OnPropertyChanged(nameof(DriverMessages));
            });
        }
    }
}
