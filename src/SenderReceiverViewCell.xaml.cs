/*
 * A list cell whose content comes entirely from its compiled XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

using WelveRio.ViewModels.CellViewModels;

namespace WelveRio;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SenderReceiverViewCell : ViewCell
{
    public SenderReceiverViewCell()
    {
        // Builds the controls declared in XAML; without this call the cell stays empty.
        InitializeComponent();
    }
}
