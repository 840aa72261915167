/*
 * Collects a handwritten signature for a set of consignments and stores it as a Base64 string on
 * the shared Database instance. The view model is built from the given consignment IDs. Its
 * NextButtonClickCommandCanExecute flag blocks repeated accept taps while a save is running. When
 * JobActionController is in use, the page registers as the signature step on appearing and moves
 * on to the next completion page after saving.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Maui.Views;
using FFImageLoading;
using WelveRio.Misc;
using WelveRio.ViewModels;
using Microsoft.Maui.Controls;

namespace WelveRio;

public partial class ConsignmentSignaturePage : ContentPage
{
	private readonly ConsignmentSignatureViewModel _viewModel;

    public ConsignmentSignaturePage(IEnumerable<int> consignmentIds)
	{
		InitializeComponent();

        BindingContext = _viewModel = new ConsignmentSignatureViewModel(consignmentIds);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        App.DisableMenuSwipe();

        if (JobActionController.Instance.InUse)
            JobActionController.Instance.SetSignatureCurrentPage();

        // Reset here because a successful job-flow accept returns with the flag still false.
        _viewModel.NextButtonClickCommandCanExecute = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        App.EnableMenuSwipe();
    }

    private void AcceptButton_Clicked(object sender, EventArgs e)
    {
        if (!_viewModel.NextButtonClickCommandCanExecute)
            return;

        // Cleared before the async work, so a second tap during the save is ignored.
        _viewModel.NextButtonClickCommandCanExecute = false;

        Application.Current.Dispatcher.Dispatch(async () =>
        {
            try
            {
                // With no strokes, the user is warned and accept is re-enabled so they can sign
                // and retry.
                if (SignaturePad.Lines.Count == 0)
                {
                    await DisplayAlert("No Signature", "Please collect the signee's signature above the line", "OK");
                    _viewModel.NextButtonClickCommandCanExecute = true;
                    return;
                }

                using (var signature = await SignaturePad.GetImageStream(SignaturePad.Width, SignaturePad.Height))
                {
                    Database.Instance.Base64Signature = Convert.ToBase64String(signature.ToByteArray());
                }

                if (JobActionController.Instance.InUse)
                {
                    await JobActionController.Instance.ShowNextCompletionPageAsync();
                    return;
                }

                _viewModel.NextButtonClickCommandCanExecute = true;
            }
            catch (Exception ex)
            {
                // Errors are logged and accept is re-enabled so the user can try again.
                RestService.LogError(ex, HelperFunctions.GetCallerName(nameof(AcceptButton_Clicked)));
                _viewModel.NextButtonClickCommandCanExecute = true;
            }
        });
    }

	private void ClearButton_Clicked(object sender, EventArgs e)
	{
		SignaturePad.Clear();
	}
}
