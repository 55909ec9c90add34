using SinusManager.ViewModel;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for InverterInfoPanelV.xaml
    /// </summary>
    public partial class InverterInfoPanelV : UserControl
    {
        public InverterInfoPanelV()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a version picked by the user changes the firmware of the file.
        /// </summary>
        private void FWVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            if ((box.IsDropDownOpen || box.IsKeyboardFocusWithin) && DataContext is InverterInfoPanelVM)
                ((InverterInfoPanelVM)DataContext).VersionChangedCmd?.Execute(null);
        }
    }
}
