using System.Windows.Input;

namespace WelveRio.UIClasses
{
    /// <summary>
    /// The trailing "take a photo" tile of the photo carousel.
    /// </summary>
    public class UINewPhoto : IMultiplePhotoPlaceholder
    {
        public UINewPhoto(ICommand takePhotoCommand)
        {
            TakePhotoCommand = takePhotoCommand;
        }

        public ICommand TakePhotoCommand { get; }
    }
}
