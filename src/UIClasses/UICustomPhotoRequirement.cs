/*
 * Keeps a requirement's definition as plain properties and its progress, Completed and IsCurrent,
 * as notifying properties, so rows refresh as photos are taken or the current step moves.
 */
namespace WelveRio.UIClasses
{
    /// <summary>
    /// One custom photo requirement row. The copy constructor copies the definition only, so the
    /// copy starts neither completed nor current.
    /// </summary>
    public class UICustomPhotoRequirement : BaseNotifyPropertyChanged
    {
        private bool _completed;
        private bool _isCurrent;

        public UICustomPhotoRequirement() { }

        /// <summary>
        /// Copies the six definition properties only; the backing fields of Completed and IsCurrent
        /// keep their default false, so each copy tracks its own progress from a clean start.
        /// </summary>
        public UICustomPhotoRequirement(UICustomPhotoRequirement other)
        {
            Id = other.Id;
            Code = other.Code;
            Order = other.Order;
            DriverInstructions = other.DriverInstructions;
            OnPickup = other.OnPickup;
            OnDelivery = other.OnDelivery;
        }

        public int Id { get; set; }
        public string Code { get; set; }
        public int Order { get; set; }
        public string DriverInstructions { get; set; }
        public bool OnPickup { get; set; }
        public bool OnDelivery { get; set; }

        public bool Completed
        {
            get => _completed;
            set => SetProperty(ref _completed, value);
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set => SetProperty(ref _isCurrent, value);
        }
    }
}
