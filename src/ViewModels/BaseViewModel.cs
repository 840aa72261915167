/*
 * Base view model adding a notifying IsBusy flag, which subclasses can override to notify
 * dependent properties.
 */
namespace WelveRio.ViewModels
{
    public abstract class BaseViewModel : BaseNotifyPropertyChanged
    {
        protected bool _isBusy;
        public virtual bool IsBusy
        {
            get => _isBusy;
            set
            {
                SetProperty(ref _isBusy, value);
            }
        }
    }
}
