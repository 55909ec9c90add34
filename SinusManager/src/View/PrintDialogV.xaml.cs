using WelreLor;
using System.Windows;

namespace SinusManager.View
{
    /// <summary>
    /// Print preview of a PrintDialogVM's document, with printing from the viewer and saving as
    /// PDF or XPS. It keeps its size and position like the other tool windows.
    /// </summary>
    public partial class PrintDialogV : Window
    {
        public PrintDialogV()
        {
            InitializeComponent();
            this.Width = Globals.PrintDialogSize.Width;
            this.Height = Globals.PrintDialogSize.Height;
            if (Globals.PrintDialogPoint.X != 0 || Globals.PrintDialogPoint.Y != 0)
            {
                this.Left = Globals.PrintDialogPoint.X;
                this.Top = Globals.PrintDialogPoint.Y;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Globals.PrintDialogSize.Width = (int)this.Width;
            Globals.PrintDialogSize.Height = (int)this.Height;
        }

        private void Window_LocationChanged(object sender, System.EventArgs e)
        {
            Globals.PrintDialogPoint.X = (int)this.Left;
            Globals.PrintDialogPoint.Y = (int)this.Top;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            ViewModel.MainViewModel.instance.SettingsVM.SavePrintWindowSettings();
        }
    }
}
