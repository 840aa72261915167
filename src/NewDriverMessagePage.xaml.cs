/*
 * Creates its own view model as binding context and a toolbar icon bound to that model's
 * canned-messages command; the second constructor also passes a consignment id to a shared
 * controller.
 */
using System.Diagnostics.CodeAnalysis;
using WelveRio.Misc;
using WelveRio.ViewModels;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewDriverMessagePage : ContentPage
    {
        private readonly NewDriverMessageViewModel _viewModel;

        public NewDriverMessagePage()
        {
            InitializeComponent();
            // The field must be set here, before the toolbar item below reads its command.
            BindingContext = _viewModel = new NewDriverMessageViewModel();

            ToolbarItems.Add(new ToolbarItem()
            {
                Order = ToolbarItemOrder.Primary,
                Command = _viewModel.CannedMessagesCommand,
                IconImageSource =
                    HelperFunctions.GenerateFontImageByGlyph("\uF175", null, "IconFont")
            });
        }

        public NewDriverMessagePage(int consignmentId) : this()
        {
            // By this point this() has already built the view model and the toolbar.
            JobActionController.Instance.AddSelectedId(consignmentId);
        }
    }
}
