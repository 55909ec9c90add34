/*
 * Code-behind for a dialog that edits a custom Modbus command. It restores and records its size
 * and position through Globals, filters typed characters through the view model or
 * Generic.IntegerRegex, and passes keyboard edits of the write data to hexDataChangedCmd. IsClosed
 * is set true on Closed and false on Loaded, so whoever holds the instance can tell it is spent,
 * since a closed WPF window cannot be shown again.
 */
using WelreLor;
using SinusManager.Resources;
using SinusManager.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace SinusManager.View
{
    public partial class CustomCmdModbusDialog : Window
    {
        public bool IsClosed = false;
        public CustomCmdModbusDialog()
        {
            InitializeComponent();
            this.Width = Globals.CustomCommandDialogSize.Width;
            this.Height = Globals.CustomCommandDialogSize.Height;
            // A saved point of (0,0) counts as nothing saved, so Left and Top keep their defaults,
            // and a window last placed exactly at the screen origin is not put back there.
            if (Globals.CustomCommandDialogPoint.X != 0 || Globals.CustomCommandDialogPoint.Y != 0)
            {
                this.Left = Globals.CustomCommandDialogPoint.X;
                this.Top = Globals.CustomCommandDialogPoint.Y;
            }
        }
        private void DataValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;
            // The typed text is refused whenever ConvertString returns false.
            e.Handled = !((CustomCmdModbusVM)DataContext).ConvertString(ref text);
        }
        private void WriteData_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only typing recounts the write length; the view model's own updates do not.
            if (((System.Windows.Controls.TextBox)sender).IsKeyboardFocused)
                ((CustomCmdModbusVM)DataContext).hexDataChangedCmd.Execute(null);
        }
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled blocks the character, so input that matches Generic.IntegerRegex is
            // what gets refused.
            e.Handled = Generic.IntegerRegex.IsMatch(e.Text);
        }
        private void Window_LocationChanged(object sender, System.EventArgs e)
        {
            Globals.CustomCommandDialogPoint.X = (int)this.Left;
            Globals.CustomCommandDialogPoint.Y = (int)this.Top;
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Globals.CustomCommandDialogSize.Width = (int)this.Width;
            Globals.CustomCommandDialogSize.Height = (int)this.Height;
        }
        private void Window_Closed(object sender, System.EventArgs e)
        {
            IsClosed = true;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsClosed = false;
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The owner link is cleared and the window settings are saved after the base closing
            // logic has run.
            base.OnClosing(e);
            this.Owner = null;
            ViewModel.MainViewModel.instance.SettingsVM.SaveCustomCommandWindowSettings();
        }
    }
}
