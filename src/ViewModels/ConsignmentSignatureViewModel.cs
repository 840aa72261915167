/*
 * Builds text lines summarising the freight to be signed for across one or more consignments.
 * Every ID is looked up in Database. Each job with detail lines adds a header line with its
 * consignment number and sender reference, followed by one indented line per freight line picked
 * for the current leg. The list is built once in the constructor; a null or empty ID list leaves
 * it empty.
 */
using WelveRio.Misc;
using VELVATRO.DTO;
using System.ComponentModel;

namespace WelveRio.ViewModels
{
    public class ConsignmentSignatureViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public List<string> ItemDetailsList { get; }

        private bool _nextButtonClickCommandCanExecute = true;
        public bool NextButtonClickCommandCanExecute
        {
            get => _nextButtonClickCommandCanExecute;
            set => SetProperty(ref _nextButtonClickCommandCanExecute, value);
        }

        public ConsignmentSignatureViewModel(IEnumerable<int> consignmentIds)
        {
            ItemDetailsList = new();

            if (consignmentIds != null && consignmentIds.Any())
                GenerateLotsOfItemDetails(consignmentIds);
        }

        private void GenerateItemDetails(AllocatedJob job)
        {
            // Build up a list of items
            if (job.JobDetailLines != null)
            {
                // On a NoReturn leg only lines with no deliveryCodeId are listed; on any other
                // leg, only lines whose own ReturnOption is not NoReturn.
                HelperFunctions.CurrentLegAndType(job, out JobSenderReceiver currentLeg, out _);

                // Pick the lines to sign for according to the leg's ReturnOption
                var jobsToSign = currentLeg.ReturnOption == FutileReason.ReturnOptions.NoReturn
                    ? job.JobDetailLines.Where(f => f.deliveryCodeId == null).ToList()
                    : job.JobDetailLines.Where(f => f.ReturnOption != FutileReason.ReturnOptions.NoReturn).ToList();

                // The header is added even when no lines are picked.
                ItemDetailsList.Add($"CN: {job.ConsignmentNo} - SR: {job.SenderRef}");

                foreach (var jobLine in jobsToSign)
                {
                    string lineDetails = "";
                    // A group of "pallet" with a product of "chep" gives " x PALLET (CHEP)".
                    var bindedProductNameAndType =
                         (!string.IsNullOrWhiteSpace(jobLine.FreightProductGroup) ? $" x {jobLine.FreightProductGroup.ToUpper()}" : "")
                         + (!string.IsNullOrWhiteSpace(jobLine.FreightProduct) ? $" ({jobLine.FreightProduct.ToUpper()})" : "");

                    // Qty 2 with no group or product and a Unit of "carton" gives "2.00 x CARTON";
                    // with no Unit either, it gives "2.00 x PALLET".
                    lineDetails = $"{jobLine.Qty:F2}"
                        + (!string.IsNullOrWhiteSpace(bindedProductNameAndType) ? $"{bindedProductNameAndType}" : !string.IsNullOrWhiteSpace(jobLine.Unit) ? $" x {jobLine.Unit.ToUpper()}" : " x PALLET");

                    ItemDetailsList.Add($"\t- {lineDetails}");
                }
            }
        }

        private void GenerateLotsOfItemDetails(IEnumerable<int> consignmentIds)
        {
            var db = Database.Instance;

            foreach (var consignmentId in consignmentIds)
            {
                var job = db.JobByConsignmentId(consignmentId);
                GenerateItemDetails(job);
            }
        }
    }
}
