using SinusManager.ViewModel;
using System.Windows;

namespace SinusManager.View
{
    /// <summary>
    /// Asks for a new name of an inverter or file. The DataContext is its InverterInfoPanelVM,
    /// which closes the dialog once the name is set.
    /// </summary>
    public partial class RenameDialog : Window
    {
        public static readonly DependencyProperty NewNameProperty =
            DependencyProperty.Register("NewName", typeof(string), typeof(RenameDialog), new PropertyMetadata(""));

        public string NewName
        {
            get { return (string)GetValue(NewNameProperty); }
            set { SetValue(NewNameProperty, value); }
        }

        public RenameDialog()
        {
            InitializeComponent();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ((InverterInfoPanelVM)DataContext).Rename(NewName);
        }
    }
}
