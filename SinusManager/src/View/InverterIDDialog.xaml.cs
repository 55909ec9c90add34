using SinusManager.Resources;
using SinusManager.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace SinusManager.View
{
    /// <summary>
    /// Asks for the inverter's new ID. The DataContext is its InverterInfoPanelVM, which closes
    /// the dialog once the ID is set.
    /// </summary>
    public partial class InverterIDDialog : Window
    {
        public InverterIDDialog()
        {
            InitializeComponent();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Generic.IntegerRegex.IsMatch(e.Text);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            int id;
            if (int.TryParse(idBox.Text, out id))
                ((InverterInfoPanelVM)DataContext).ChangeInverterID(id);
        }
    }
}
