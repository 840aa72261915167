/*
 * A base page that turns the hardware scanner on when shown and off when hidden, passing each scan
 * to ScanResultHandler and optionally limiting scans to QR codes.
 */
namespace WelveRio.Views;
using WelveRio.Messages;

public abstract class ScanningPage : ContentPage, IScanningPage
{
	public bool OnlyScanQRCodes { get; init; }
	public required Action<HardwareScanningResult> ScanResultHandler { get; init; }

	public ScanningPage()
	{
		// Checks scanner availability each time a page is constructed.
		HelperFunctions.CheckIfHardwareScannerIsFunctional();
	}

	public virtual async Task EnableScannerAsync()
	{
		if (ScanResultHandler is not null)
		{
			await HelperFunctions.EnableHardwareScannerAsync(this, ScanResultHandler, OnlyScanQRCodes);
		}
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		EnableScannerAsync();
	}
	protected override void OnDisappearing()
	{
		HelperFunctions.DisableHardwareScannerAsync(this);
		base.OnDisappearing();
	}
}
