/*
 * Passes changes made in the settings combo boxes to the commands on
 * MainViewModel.instance.SettingsVM. It ignores selections that were not made by the user.
 */
using SinusManager.ViewModel;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for SettingsFrameV.xaml
    /// </summary>
    public partial class SettingsFrameV : UserControl
    {
        public SettingsFrameV()
        {
            InitializeComponent();
        }

        private void CopType_Changed(object sender, SelectionChangedEventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            // A selection that changes while the box is closed and unfocused, such as one pushed
            // in by code, runs no command.
            if (box.IsDropDownOpen || box.IsKeyboardFocusWithin)
                MainViewModel.instance.SettingsVM.CopTypeChangedCmd.Execute(null);
        }

        private void LogAlertLevel_Changed(object sender, SelectionChangedEventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            if (box.IsDropDownOpen || box.IsKeyboardFocusWithin)
                MainViewModel.instance.SettingsVM.LogAlertLevelChangedCmd.Execute(null);
        }
    }
}
