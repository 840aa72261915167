using WelveRio.ViewModels;

namespace WelveRio;

public partial class ReportIssuePage : ContentPage
{
	public ReportIssuePage()
	{
		InitializeComponent();
		// Must follow InitializeComponent, which creates IssueDescription from the XAML.
		TaskMonitor.Default.MonitorTask(() => IssueDescription.Focus(), 10);
	}
}
