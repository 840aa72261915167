namespace WelveRio.UIClasses
{
    /// <summary>
    /// One tickable delivery completion option; the description is also its key.
    /// </summary>
    public class UICompletionOption : BaseNotifyPropertyChanged
    {
        private bool _selected;

        public UICompletionOption(string description)
        {
            Description = description;
        }

        public string Description { get; }

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
