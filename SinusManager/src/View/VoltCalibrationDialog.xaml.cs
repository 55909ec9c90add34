/*
 * Code-behind for a voltage calibration dialog that refuses typed characters matching
 * Generic.DecimalRegex and passes keyboard edits of the AC and DC fields to ACChangedCmd and
 * DCChangedCmd. Unlike the other dialogs here, it stores no size or position. It only tracks
 * IsClosed and clears its owner on closing.
 */
using WelreLor;
using SinusManager.Resources;
using SinusManager.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace SinusManager.View
{
    public partial class VoltCalibrationDialog : Window
    {
        public bool IsClosed = false;

        public VoltCalibrationDialog()
        {
            InitializeComponent();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Generic.DecimalRegex.IsMatch(e.Text);
        }

        // Only typing counts as a change; values read from the inverter do not.
        private void AC_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (((System.Windows.Controls.TextBox)sender).IsKeyboardFocused)
                ((VoltCalibrationDialogVM)DataContext).ACChangedCmd.Execute(null);
        }

        private void DC_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The same focus check as the AC field, so values set by the view model do not fire
            // DCChangedCmd.
            if (((System.Windows.Controls.TextBox)sender).IsKeyboardFocused)
                ((VoltCalibrationDialogVM)DataContext).DCChangedCmd.Execute(null);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            this.Owner = null;
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            IsClosed = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsClosed = false;
        }
    }
}
