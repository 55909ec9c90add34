/*
 * Provides a WPF dialog for serial-port settings, exposing a ComPortVM and a ComPortData as
 * dependency properties for binding. Confirming calls ComPortData.Confirm and then closes.
 * Cancelling or closing the window any other way skips that call.
 */
using ZenvoRia;
using OxyPlot.Annotations;
using SinusManager.View;
using SinusManager.ViewModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Логика взаимодействия для ComSettingsDialog.xaml
    /// </summary>
    public partial class ComSettingsDialog : Window
    {
        public ComSettingsDialog()
        {
            InitializeComponent();
        }

        public ComPortVM ComPort
        {
            get { return (ComPortVM)GetValue(ComPortProperty); }
            set { SetValue(ComPortProperty, value); }
        }

        public ComPortData ComPortData
        {
            get { return (ComPortData)GetValue(ComPortDataProperty); }
            set { SetValue(ComPortDataProperty, value); }
        }

        /// <summary>
        /// Neither property is registered with metadata, so both stay null until the code that
        /// opens the dialog assigns them.
        /// </summary>
        public static readonly DependencyProperty ComPortProperty =
            DependencyProperty.Register("ComPort", typeof(ComPortVM), typeof(ComSettingsDialog));

        public static readonly DependencyProperty ComPortDataProperty =
            DependencyProperty.Register("ComPortData", typeof(ViewModel.ComPortData), typeof(ComSettingsDialog));

        private void CancelChangeSetting(object sender, RoutedEventArgs e)
        {
            // Cancel drops the edited copy; the port's saved settings stay as they are.
            this.Close();
        }

        /// <summary>
        /// ComPortData must be assigned before this runs, because Confirm is called on it without a
        /// null check. The Confirm call happens before Close.
        /// </summary>
        private void ConfirmChangeSetting(object sender, RoutedEventArgs e)
        {
            ComPortData.Confirm();
            this.Close();
        }

        /// <summary>
        /// No handling is added here, so a title-bar close takes the same path as Cancel and never
        /// calls Confirm.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
