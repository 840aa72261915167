/*
 * Binds the page and its activity indicator to a linehaul view model, then asks that model to
 * check previous jobs; a reported failure is stored on the page and shown as a bound crash-log
 * page.
 */
using WelveRio.Services;
using WelveRio.Services.ErrorHandling;
using WelveRio.ViewModels;
using Microsoft.Maui.Storage;

namespace WelveRio;

public partial class MyLinehaulPage : ContentPage
{
    public bool ExceptionOccurred { get; set; } = false;
    public Exception LastException { get; set; }
    public MyLinehaulPage(MyLinehaulViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;

        ActivityIndicator.BindingContext = viewModel;

        // Runs inside the constructor, after both binding contexts are set.
        viewModel.CheckPreviousJobs();
    }

    public void ShowFailureInApp(AppFailure failure)
    {
        LastException = failure.Exception;
        ExceptionOccurred = true;

        var model = new CrashLogViewModel(failure);
        var crashLogPage = new CrashLogPage();

        crashLogPage.BindingContext = model;

        // The page itself is not navigated; display is left to the app's failure page model.
        App.FailedPageModel.ShowFailurePage(crashLogPage);
    }
}
