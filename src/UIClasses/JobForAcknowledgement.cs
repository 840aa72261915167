/*
 * Bindable row for a job awaiting acknowledgement, holding job details, a Checked flag, and a
 * ready time turned into display text and colours.
 */
using WelveRio.Resources;

namespace WelveRio.UIClasses
{
    public class JobForAcknowledgement : BaseNotifyPropertyChanged
    {
        #region BaseNotifyPropertyChanged
        /// <summary>
        /// Unset until ReadyAtDate is written; the read-only ReadyAt and colour properties return
        /// these fields.
        /// </summary>
        string _readyAtTime;
        Color _readyAtColor;
        Color _senderNameColor;
        bool _checked;

        public int ConsignmentID { get; set; }
        public int AllocationID { get; set; }
        public string JobNo { get;set; }
        public string SenderName { get; set; }
        public string ReceiverName { get; set; }
        public string IconSource { get; set; }
        public string SvcCode { get; set; }
        public bool IsPickup { get; set; }
        public bool HasInstructions { get; set; }
        public string Instructions { get; set; }
        public int RunsheetID { get; set; }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // The only property here routed through SetProperty.
                SetProperty<bool>(ref _checked, value);
            }
        }

        /// <summary>
        /// Write-only; each write sets the time text and both colours together, without raising
        /// change notification.
        /// </summary>
        public DateTime ReadyAtDate
        {
            set
            {
                // Compares dates only: a ready time of tomorrow 09:30 shows as "Tue 09:30" in the
                // tomorrow colour, while today or earlier shows "09:30" in the default colour.
                if (value.Date > DateTime.Now.Date)
                {
                    _readyAtColor = _senderNameColor = AppResources.TomorrowTextColor;
                    _readyAtTime = value.ToString("ddd HH:mm");
                }
                else
                {
                    _readyAtColor = _senderNameColor = AppResources.DefaultTextColor;
                    _readyAtTime = value.ToString("HH:mm");
                }
            }
        }

        public string ReadyAt =>
            _readyAtTime;

        public Color ReadyAtColour =>
            _readyAtColor;

        public Color SenderNameColour =>
            _senderNameColor;
        #endregion
    }
}
