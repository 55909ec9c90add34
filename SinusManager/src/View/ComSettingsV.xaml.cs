using SinusManager.ViewModel;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// The serial settings of one ComSettingsVM: baud rate, data bits, parity, stop bits and protocol.
    /// </summary>
    public partial class ComSettingsV : UserControl
    {
        public ComSettingsV()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a choice made by the user, in the open list or by keyboard, counts as a change.
        /// </summary>
        private static bool ByUser(object sender)
        {
            ComboBox box = (ComboBox)sender;
            return box.IsDropDownOpen || box.IsKeyboardFocusWithin;
        }

        private void Setting_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (ByUser(sender) && DataContext is ComSettingsVM)
                ((ComSettingsVM)DataContext).SettingChangedCmd.Execute(null);
        }

        private void Protocol_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (ByUser(sender) && DataContext is ComSettingsVM)
                ((ComSettingsVM)DataContext).ProtocolChangedCmd.Execute(null);
        }
    }
}
