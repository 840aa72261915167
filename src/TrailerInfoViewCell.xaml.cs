/*
 * Defines a MAUI list cell whose visuals come from its paired XAML.
 */
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Controls;

namespace WelveRio
{
    public partial class TrailerInfoViewCell : ViewCell
    {
        public TrailerInfoViewCell()
        {
            // Builds the cell's content from that XAML markup.
            InitializeComponent();
        }
    }
}
