/*
 * Shows the photos stored under one relative path, followed by a trailing placeholder whose
 * command takes a new photo. Each captured photo is saved under a timestamp name, inserted just
 * before that placeholder and announced through the messenger. Done compares the photo count,
 * excluding the placeholder, against a minimum. If enough photos exist, it sends a completion
 * message carrying the path and empties the collection.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using WelveRio.Interfaces;
using WelveRio.Messages;
using WelveRio.UIClasses;
using MvvmHelpers.Commands;

namespace WelveRio.ViewModels;

internal class MultiplePhotoViewModel : BaseViewModel
{
    #region Private Fields

    private readonly string _relativePath;
    private readonly int    _minimumCount;

    #endregion

    #region Public Properties

    public string Title { get; }
    
    public ObservableCollection<IMultiplePhotoPlaceholder> Photos { get; private set; }

    /// <summary>
    /// Each read builds a new AsyncCommand; the placeholder keeps the instance it received in the
    /// constructor.
    /// </summary>
    public ICommand TakePhotoCommand => new AsyncCommand(TakePhotoAsync);

    public ICommand DoneCommand => new AsyncCommand(DoneAsync);

    #endregion

    #region Constructors
    
    public MultiplePhotoViewModel(string title,string relativePath,int minimumCount)
    {
        Title         = title;
        _relativePath = relativePath;
        _minimumCount = minimumCount;

        // The placeholder must be added after the stored photos so it stays last, which the index
        // arithmetic in TakePhotoAsync and DoneAsync relies on.
        Photos = LoadPhotos();
        
        // Add a new photo placeholder at the end
        Photos.Add (new UINewPhoto(TakePhotoCommand));
    }

    #endregion

    #region Private Methods

    private ObservableCollection<IMultiplePhotoPlaceholder> LoadPhotos()
    {
        var ret = new ObservableCollection<IMultiplePhotoPlaceholder>();

        var photos = HelperFunctions.GetPhotos(_relativePath);
        
        foreach (var photo in photos)
        {
            ret.Add(photo);
        }

        return ret;
    }    

    #endregion

    #region Commands

    public async Task TakePhotoAsync()
    {
        var photoBytes = await HelperFunctions.CapturePhotoAsBytesAsync();

        if (photoBytes == null || photoBytes.Length == 0)
        {
            return;
        }

        // The name has one-second resolution, so two captures within the same second get the same
        // name.
        var fileName = DateTime.Now.ToString ("yyyy-MM-dd HH-mm-ss");
        var newPhotoPath = await HelperFunctions.SavePhotoAsync(photoBytes,_relativePath,fileName);  

        if (string.IsNullOrEmpty(newPhotoPath))
        {
            await App.Current.MainPage.DisplayAlert ("Error", $"Failed to save photo", "OK");
            return;
        }
        
        var newPhoto = new UIPhoto(newPhotoPath);

        // Count - 1 is the placeholder's index, so the photo goes in front of it; with 3 photos
        // plus the placeholder, Count is 4 and the new photo lands at index 3.
        var index = Photos.Count - 1;
        
        Photos.Insert (index, newPhoto);
            
        StrongReferenceMessenger.Default.Send (new SinglePhotoCaptured (newPhoto));
    }
    
    private async Task DoneAsync()
    {
        // Subtracts one for the placeholder; with a minimum of 2 and one photo plus the
        // placeholder, 2 - 1 = 1 < 2, so the alert asks for two photos.
        if (Photos.Count - 1 < _minimumCount)
        {
            await App.Current.MainPage.DisplayAlert (Title, $"You must take at least {"photo".ToQuantity (_minimumCount, ShowQuantityAs.Words)} to continue",
                                                     "OK");
            return;
        }

        StrongReferenceMessenger.Default.Send (new MultiplePhotosDoneMessage (_relativePath));
        // Clearing also removes the placeholder.
        Photos.Clear();
    }
    
    #endregion
}
