/*
 * Backs the about and setup screen by exposing device, database and display details for binding,
 * and by running the setup flow that points the app at a server. A setup click first looks for a
 * setup link on the clipboard and passes it to SetupFromURLAsync, which turns the URL path into a
 * barcode string; if that does not succeed, the camera scanner opens with ParseScannedBarcodeAsync
 * as its callback. Both routes end in ParseScannedBarcodeAsync, which decrypts the text, splits it
 * at the first '#' into destination and token, asks the user to confirm, and hands both to the
 * REST service. IsBusy is raised while parsing runs, which disables the setup button until it
 * finishes.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelveRio.ViewModels
{
    public class AboutPageViewModel : BaseViewModel
    {
        private readonly IDevice _mauiDevice;
        private readonly Database _db;

        /// <summary>
        /// Passes SetupButtonIsEnabled as an extra property name next to IsBusy, because that
        /// property is computed from IsBusy and has no setter of its own to raise a notification.
        /// </summary>
        public override bool IsBusy
        {
            get => _isBusy;
            set
            {
                SetProperty(ref _isBusy, value, nameof(IsBusy), nameof(SetupButtonIsEnabled));
            }
        }

        // Launch URL
        public string LaunchURL { get; set; }

        private string _baseURL;
        /// <summary>
        /// Starts as the stored base URL, or as a fixed 'not set up' text, from the constructor;
        /// only a successful ParseScannedBarcodeAsync sets it afterwards.
        /// </summary>
        public string DestinationUrl
        {
            get => _baseURL;
            private set => SetProperty(ref _baseURL, value);
        }


        /// <summary>
        /// These properties have no backing fields and are recomputed on every get from the
        /// database singleton, the device service or the display, so a view sees new values only
        /// when it reads them again.
        /// </summary>
        public string DeviceId => _db.DeviceUniqueId;
        public string DeviceCode => _db.DeviceCode;
        public bool IsDeviceCodeSet => !string.IsNullOrWhiteSpace(_db.DeviceCode);
        public string IdentifierType => _db.UniqueIdentifierType.ToString() + ":";
        public string VersionString => $"{_mauiDevice.VersionNumber} [{_mauiDevice.Build}]";
        public string InternetConnected => _mauiDevice.IsNetworkConnected.ToString();
        public string PrivacyPolicyUrl => "https://obdero.example/obdero-privacy-policy";
        public string ScreenResolution => $"H:{App.DisplayScreenHeight} x W:{App.DisplayScreenWidth} [Scale:{App.DisplayScaleFactor}]";
        /// <summary>
        /// Landscape lays the stack out horizontally, and every other orientation, including an
        /// unknown one, gives Vertical.
        /// </summary>
        public StackOrientation StackLayoutOrientation => DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape ? StackOrientation.Horizontal : StackOrientation.Vertical;
        /// <summary>
        /// Separators show only in portrait, so landscape and unknown orientations hide them.
        /// </summary>
        public bool ShowListViewSeparator => DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait;
        public bool SetupButtonIsVisible => !Database.Instance.IsLoggedIn;
        public bool SetupButtonIsEnabled => !IsBusy;
        public string WebsiteUrl => "https://obdero.example";

        // Command to execute when the setup button is clicked
        private ICommand _setupClickCommand;
        /// <summary>
        /// The command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public ICommand SetupClickCommand => _setupClickCommand ??= new Command(OnSetupButtonClicked);
        
        /// <summary>
        /// DES works on 64-bit blocks and keys, so the key and the vector used by DESDecrypt must
        /// both stay eight bytes long.
        /// </summary>
        private byte[] _byteKey = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        private byte[] _byteVector = { 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01 };


        public AboutPageViewModel(IServiceProvider serviceProvider)
        {
            // GetRequiredService throws if IDevice is not registered, so construction fails rather
            // than leaving _mauiDevice null.
            _mauiDevice = serviceProvider.GetRequiredService<IDevice>();
            _db = Database.Instance;
            _baseURL = _db.IsBaseURLSetup ? _db.BaseUrl : "Destination Not Setup";
        }

        /// <summary>
        /// Lets code outside the class raise a change notification for any property, which the
        /// computed properties above need because they have no notifying setters.
        /// </summary>
        public virtual void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName: propertyName);
        }

        /// <summary>
        /// Any exception in the clipboard or scanner path is sent to crash tracking instead of
        /// propagating out of the command.
        /// </summary>
        private async void OnSetupButtonClicked()
        {
            try
            {
                bool setupSucceeded = false;

                // Check for clipboard content first
                if (Clipboard.HasText)
                {
                    var clipboardText = await Clipboard.GetTextAsync();
                    // The match against App.SETUP_URL ignores case. Non-matching clipboard text is
                    // left in place and leads straight to the scanner. A matching link is cleared
                    // whether or not setup worked, so a failing link is not tried again on the
                    // next click.
                    if (clipboardText?.StartsWith(App.SETUP_URL, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        setupSucceeded = await SetupFromURLAsync(clipboardText);
                        // Clear clipboard after the setup attempt
                        await Clipboard.SetTextAsync(null);
                    }
                }

                // If we failed with the clipboard-copied text, go into scanner mode
                if (!setupSucceeded)
                {
                    // Scan using Camera
                    await HelperFunctions.ScanWithCameraAsync(ParseScannedBarcodeAsync, "Scan Setup Barcode", true);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra($"{nameof(AboutPageViewModel)}.{nameof(OnSetupButtonClicked)}") );
            }
        }

        public async Task<bool> SetupFromURLAsync(string absoluteURI)
        {
            bool setupSucceeded = false;

            // Test if a proper absolute URL was passed in
            var uriCreated = Uri.TryCreate(absoluteURI, UriKind.Absolute, out Uri validatedUri);
            if (uriCreated)
            {
                // Save the full URI for debug purposes
                LaunchURL = absoluteURI;

                if (!string.IsNullOrWhiteSpace(validatedUri.AbsolutePath))
                {
                    var surrogateBarcode = validatedUri.AbsolutePath;
                    if (surrogateBarcode.StartsWith("/"))
                    {
                        surrogateBarcode = surrogateBarcode.Substring(1);
                    }
                    setupSucceeded = await ParseScannedBarcodeAsync(surrogateBarcode);
                }
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Invalid Setup Link", "URI passed in was invalid", "OK");
            }

            if (!setupSucceeded)
            {
                // Clear the LaunchURL if we couldn't succeed
                LaunchURL = null; 
            }
            return setupSucceeded;
        }

        /// <summary>
        /// Called by SetupFromURLAsync and used as the camera scanner callback. It returns true
        /// only when the user confirmed the destination and the REST service reported no error.
        /// </summary>
        internal async Task<bool> ParseScannedBarcodeAsync(string barcode)
        {
            bool setupSucceeded = false;

            try
            {
                IsBusy = true; // Disable the setup button for processing time

                // Decrypt and save if valid barcode
                var scannedText = DESDecrypt(barcode);

                var hashIndex = scannedText.IndexOf("#");
                if (hashIndex > 0)
                {
                    // Find destination (add trailing slash if missing)
                    var destination = scannedText.Substring(0, hashIndex);
                    destination = destination.EndsWith("/") ? destination : destination + "/";

                    var userPrompt = "Are you sure you want to connect to:" + Environment.NewLine + Environment.NewLine + destination;
                    var userResponse = await Application.Current.MainPage.DisplayAlert("App Setup", userPrompt, "Yes", "No");
                    if (userResponse)
                    {
                        // Check for and test new base URL if different to existing setting
                        var showLogin = _db.IsBaseURLSetup == false;
                        var newToken = scannedText.Substring(hashIndex + 1);
                        var error = await RestService.Instance.CheckAndUpdateBaseURLAsync(destination, newToken);
                        // A null or empty error string means success; any other text is shown to
                        // the user as it is.
                        if (string.IsNullOrEmpty(error))
                        {
                            // Setup succeeded
                            DestinationUrl = destination;
                            setupSucceeded = true;

                            if (showLogin)
                            {
                                // Display login page if it wasn't previously setup
                                App.ShowLoginPage();
                            }
                            else
                            {
                                // Pop the about page from the modal page stack
                                await App.NavigationPopAsync();
                            }
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("App Setup", error, "OK");
                        }
                    }
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Invalid Setup Barcode", "No parsed details could be found", "OK");
                }
            }
            finally
            {
                // Cleared in finally so the setup button is enabled again even when the REST call
                // or a dialog throws.
                IsBusy = false;
            }

            return setupSucceeded;
        }

        /// <summary>
        /// Blank input, invalid Base64 and any decryption exception all yield an empty string, so
        /// callers deal with a single failure value. Decrypted bytes are decoded as ASCII.
        /// </summary>
        private string DESDecrypt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            byte[] buffer;
            try
            {
                buffer = Convert.FromBase64String(value);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            try
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, des.CreateDecryptor(_byteKey, _byteVector), CryptoStreamMode.Write);
                cryptoStream.Write(buffer, 0, buffer.Length);
                // FlushFinalBlock decrypts the last block and strips its padding; without it, the
                // final bytes would never reach the memory stream.
                cryptoStream.FlushFinalBlock();

                var decryptedValue = memoryStream.ToArray();
                memoryStream.Close();
                memoryStream.Close();


                return Encoding.ASCII.GetString(decryptedValue);
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
    }
}
