/*
 * Holds one site's display text, built once in the constructor from a JobSenderReceiver, plus two
 * editable pallet balances. The balances round-trip through
 * Database.Instance.MemStore_SenderReceiverPalletBalances, a shared in-memory list matched by
 * SenderReceiverID. The constructor shows the last entry for this site, and Done replaces every
 * entry for it with one new entry. Two database flags decide whether the balances show and whether
 * they can be edited, and tapping the contact number hands it to the phone dialer.
 */
using System.Text;
using System.Windows.Input;
using VELVATRO.DTO;
using Microsoft.AppCenter.Crashes;

namespace WelveRio.ViewModels
{
    /// <summary>
    /// Site and contact details of one sender or receiver, with its Chep/Loscam pallet balances.
    /// Balances saved with Done are sent with the next leg completion of a job that has this site.
    /// </summary>
    public class SiteContactDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Matching uses lifted int? equality, so a site with a null id matches saved entries whose
        /// id is also null.
        /// </summary>
        private readonly int? _senderReceiverId;
        private int? _chepBalance;
        private int? _loscamBalance;

        public SiteContactDetailsViewModel(JobSenderReceiver senderReceiver)
        {
            _senderReceiverId = senderReceiver.SenderReceiverID;
            Name = senderReceiver.Name;
            Address = FormatAddress(senderReceiver);
            SiteInstructions = senderReceiver.Instructions;
            SiteContactName = senderReceiver.ContactName;
            // Interpolation turns a null ContactNumber into an empty string, which the dial step
            // treats as nothing to call.
            StringContactNumber = $"{senderReceiver.ContactNumber}";
            SiteInformation = senderReceiver.SiteInformation;

            var database = Database.Instance;
            DisplayPalletBalances = database.DisplayChepLoscamBalance;
            // Editing needs both flags; with display off, the balances can't be edited whatever
            // EditChepLoscamBalance says.
            EditPalletBalances = DisplayPalletBalances && database.EditChepLoscamBalance;

            // Balances already entered for this site (not yet sent) are shown again.
            var saved = database.MemStore_SenderReceiverPalletBalances.LastOrDefault(b => b.SenderReceiverID == _senderReceiverId);
            // With no saved entry both stay null, so the fields start empty rather than at zero.
            _chepBalance = saved?.ChepBalance;
            _loscamBalance = saved?.LoscamBalance;
        }

        public string Name { get; }
        public string Address { get; }
        public string SiteInstructions { get; }
        public string SiteContactName { get; }
        public string StringContactNumber { get; }
        public string SiteInformation { get; }
        public bool DisplayPalletBalances { get; }
        public bool EditPalletBalances { get; }

        public int? ChepBalance
        {
            get => _chepBalance;
            set => SetProperty(ref _chepBalance, value);
        }

        public int? LoscamBalance
        {
            get => _loscamBalance;
            set => SetProperty(ref _loscamBalance, value);
        }

        private ICommand _contactNumberClickCommand;
        public ICommand ContactNumberClickCommand => _contactNumberClickCommand ??= new Command(async () => await DialContactNumberAsync());

        private ICommand _palletBalancesDoneCommand;
        public ICommand PalletBalancesDoneCommand => _palletBalancesDoneCommand ??= new Command(SavePalletBalances);

        private async Task DialContactNumberAsync()
        {
            if (string.IsNullOrWhiteSpace(StringContactNumber))
                return;

            try
            {
                PhoneDialer.Default.Open(StringContactNumber);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(SiteContactDetailsViewModel)}.{nameof(DialContactNumberAsync)}"));
                await Application.Current.MainPage.DisplayAlert("Contact Number", $"Unable to call {StringContactNumber}", "OK");
            }
        }

        /// <summary>
        /// Replaces any earlier unsent balances for this site.
        /// </summary>
        private void SavePalletBalances()
        {
            var balances = Database.Instance.MemStore_SenderReceiverPalletBalances;
            // Removing first keeps one entry per site. Both balances are written even if null, so
            // leaving Loscam blank saves it as null.
            balances.RemoveAll(b => b.SenderReceiverID == _senderReceiverId);
            balances.Add(new SenderReceiverPalletBalances
            {
                SenderReceiverID = _senderReceiverId,
                ChepBalance = ChepBalance,
                LoscamBalance = LoscamBalance
            });
        }

        /// <summary>
        /// Address lines, then "Suburb, Postcode", one per line (as on the job page's cards).
        /// </summary>
        private static string FormatAddress(JobSenderReceiver senderReceiver)
        {
            var address = new StringBuilder();
            // Blank or whitespace lines are skipped. For example, Address1 "1 Main St", Address2
            // empty, Address3 null, Suburb "Town" and Postcode "1234" give "1 Main St" and "Town,
            // 1234" on two lines.
            foreach (var line in new[] { senderReceiver.Address1, senderReceiver.Address2, senderReceiver.Address3 })
            {
                if (!string.IsNullOrWhiteSpace(line))
                    address.AppendLine(line);
            }
            address.AppendLine($"{senderReceiver.Suburb}, {senderReceiver.Postcode}");
            // Trim drops the newline that AppendLine left after the last line.
            return address.ToString().Trim();
        }
    }
}
