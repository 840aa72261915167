/*
 * Defines a MAUI list cell whose visuals come from its paired XAML.
 */
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;


namespace WelveRio
{
    public partial class XDockDepotViewCell : ViewCell
    {
        public XDockDepotViewCell()
        {
            // Builds the cell's content from that XAML markup.
            InitializeComponent();
        }
    }
}
