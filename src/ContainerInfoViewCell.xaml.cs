/*
 * A MAUI list cell whose layout is defined in its paired XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace WelveRio
{
    public partial class ContainerInfoViewCell : ViewCell
    {
        public ContainerInfoViewCell()
        {
            // Loads the paired XAML layout as this cell's content.
            InitializeComponent();
        }
    }
}
