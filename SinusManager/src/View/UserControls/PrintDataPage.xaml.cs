/*
 * Code-behind for a WPF user control whose constructor only builds its XAML content via
 * InitializeComponent.
 */
using SinusManager.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View.UserControls
{
    /// <summary>
    /// Interaction logic for PrintDataPage.xaml
    /// </summary>
    public partial class PrintDataPage : UserControl
    {
        public PrintDataPage()
        {
            InitializeComponent();
        }
    }
}
