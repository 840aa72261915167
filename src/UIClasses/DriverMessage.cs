/*
 * Wraps a DespatchMessage for display, copying its fields once in the constructor into read-only
 * properties. The send time is fixed as short weekday plus 24-hour time. Whether the message came
 * from despatch or from the driver is inferred only from whether the sender is blank.
 */
using VELVATRO.DTO;

namespace WelveRio.UIClasses
{
    public class DriverMessage
    {
        private string _sentAt;
        private string _message;
        private string _from = "";
        private string _jobNumber = "";

        public DriverMessage(DespatchMessage msg)
        {
            _from = msg.From;
            // Formatted once here; e.g. a Monday 14:05 send time becomes "Mon 14:05", which
            // DespatchSentAt then shows as "@ Mon 14:05".
            _sentAt = msg.SentAt.ToString("ddd HH:mm");
            _message = msg.Message;
            _jobNumber = msg.JobNumber;
        }

        public string Message
        {
            get
            {
                return _message;
            }
        }

        public string DespatchSentAt
        {
            get
            {
                return $"@ {_sentAt}";
            }
        }

        public string DriverSentAt
        {
            get
            {
                return _sentAt;
            }
        }

        public string From
        {
            get
            {
                return _from;
            }
        }

        /// <summary>
        /// A null, empty or whitespace sender means the driver sent it, so exactly one of
        /// FromDespatch and SentByDriver is true.
        /// </summary>
        public bool FromDespatch
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_from);
            }
        }

        public bool SentByDriver
        {
            get
            {
                return string.IsNullOrWhiteSpace(_from);
            }
        }

        public string JobNumber
        {
            get
            {
                // The prefix is added even for a blank number; ShowJobNumber decides whether it
                // appears.
                return $"JOB:{_jobNumber}";
            }
        }

        public bool ShowJobNumber
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_jobNumber);
            }
        }

    }
}
