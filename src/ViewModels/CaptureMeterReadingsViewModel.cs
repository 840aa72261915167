/*
 * Shows the requested product readings of the jobs being acted on, one group per job, and writes
 * edited values back to those jobs. The constructor takes JobActionController's selected jobs, or
 * falls back to the single job selected in Database. It builds one GroupedMeterReadingModel per
 * job, holding one MeterReadingModel per reading. UpdateReadingValues must be called after
 * editing: it matches each group to its job by JobNo and rebuilds that job's reading list from the
 * edited text.
 */
using VELVATRO.DTO;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WelveRio.ViewModels
{
    public class CaptureMeterReadingsViewModel : BaseViewModel, INotifyPropertyChanged
    {
        private ObservableCollection<GroupedMeterReadingModel> _groupedMeterReadings = new();
        public ObservableCollection<GroupedMeterReadingModel> GroupedMeterReadings
        {
            get => _groupedMeterReadings;
            set => SetProperty(ref _groupedMeterReadings, value);
        }

        /// <summary>
        /// Replaced in the constructor. If loading throws, the list stays empty and
        /// UpdateReadingValues changes nothing.
        /// </summary>
        private readonly List<AllocatedJob> _selectedJobs = new();

        public CaptureMeterReadingsViewModel()
        {
            try
            {
                // Retrieve just the currently selected job
                _selectedJobs = LoadCurrentlySelectedJob();

                // ... and use it to generate and display a grouped readings
                _selectedJobs.ForEach(job =>
                {
                    var groupedMeterReadingModel = new GroupedMeterReadingModel(job.JobNo);

                    // A job with no reading list still gets a group, but that group is empty.
                    job.RequestedProductReadings?.ForEach(meterReading =>
                    {
                        groupedMeterReadingModel.Add(new MeterReadingModel(meterReading.ProductReadingId, meterReading.Code, meterReading.Description, meterReading.Value));
                    });

                    GroupedMeterReadings.Add(groupedMeterReadingModel);
                });
            }
            catch (Exception ex)
            {
                // A failure partway through leaves the groups added so far on screen.
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }
        /// <summary>
        /// When SelectedAllocatedJobs is empty, the job selected in Database is added to the list
        /// that property returned, and that list is returned.
        /// </summary>
        private List<AllocatedJob> LoadCurrentlySelectedJob()
        {
            var selectedJobs = Misc.JobActionController.Instance.SelectedAllocatedJobs;

            if (selectedJobs.Count == 0)
                selectedJobs.Add(Database.Instance.JobByConsignmentId(Database.Instance.SelectedJobId));

            return selectedJobs;
        }
        public void UpdateReadingValues()
        {
            foreach (var groupedReading in GroupedMeterReadings)
            {
                //Get this job from the the _selectedJobs collection
                var selectedJob = _selectedJobs.FirstOrDefault(x => x.JobNo == groupedReading.JobNo);

                // A job whose reading list is null is skipped, so no readings are created for it.
                if(selectedJob != null && selectedJob.RequestedProductReadings != null)
                {
                    // ... and replace it contents with what we've captured
                    selectedJob.RequestedProductReadings.Clear();

                    foreach (var reading in groupedReading)
                    {                        
                        // Unparseable text such as "" or "abc" leaves decimalValue at 0, so that
                        // reading is saved as 0.
                        decimal.TryParse(reading.ReadingValue, out var decimalValue);
                        selectedJob.RequestedProductReadings.Add(new()
                        {
                            ProductReadingId = reading.ID,
                            Code = reading.Code,
                            Description = reading.Description,
                            Value = decimalValue
                        });
                    }
                }
            }
        }
        /// <summary>
        /// One editable reading. ID carries ProductReadingId through the edit so it can be written
        /// back. Its properties raise no change notifications.
        /// </summary>
        public class MeterReadingModel : BaseViewModel, INotifyPropertyChanged
        {
            public MeterReadingModel(int id, string code, string description, decimal readingValue)
            {
                ID = id;
                Code = code;
                Description = description;
                // The full value is shown, for example 12.6 is shown as "12.6".
                // Any fraction is kept when the value is saved back.
                ReadingValue = readingValue.ToString();
            }

            public int ID { get; set; }

            public string Code { get; set; }

            public string Description { get; set; }

            public string ReadingValue { get; set; }
        }
        /// <summary>
        /// A group is itself the list of readings; JobNo is the key UpdateReadingValues uses to
        /// find the job.
        /// </summary>
        public class GroupedMeterReadingModel : ObservableCollection<MeterReadingModel>
        {
            public GroupedMeterReadingModel(string jobNo)
            {
                JobNo = jobNo;
            }
            public string JobNo { get; set; }
        }
    }
}
