namespace WelveRio;

public partial class DetailLineLPNPage : WelveRio.Views.ScanningPage
{
}
