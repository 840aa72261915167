/*
 * Only Selected notifies bound views through SetProperty, so later changes to Description or
 * ItemId do not refresh them.
 */
namespace WelveRio.UIClasses
{
    /// <summary>
    /// One driver checklist item.
    /// </summary>
    public class UICheckListItem : BaseNotifyPropertyChanged
    {
        private bool _selected;

        public string Description { get; set; }
        public int ItemId { get; set; }

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
