using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SinusManager.ViewModel;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for OptimalFlashWizardDialog.xaml
    /// </summary>
    public partial class OptimalFlashWizardDialog : Window
    {
        public OptimalFlashWizardDialog()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Put the caret after the last character so the newest text stays in view.
            fileBox.CaretIndex = fileBox.Text.Length;
            Rect caretRect = fileBox.GetRectFromCharacterIndex(fileBox.CaretIndex);
            // Scroll horizontally to the caret, the right edge of the last character, so the end
            // of a long single-line path stays visible.
            fileBox.ScrollToHorizontalOffset(caretRect.Right);
        }
        private void LogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int i = (logBox.Text.Length - 1);

            // An empty log gives -1 here, which is not a valid caret index.
            if (i < 0) i = 0;

            logBox.CaretIndex = i;
            logBox.ScrollToEnd();
        }

        /// <summary>
        /// DataContext must be an OptimalFlashWizardVM, or the cast below throws every time the
        /// window tries to close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) // Works on Alt + F4
        {
            if (!((OptimalFlashWizardVM)DataContext).IsInstalling) Owner = null; // Solves odd foreign page showing when parent window closed (we closed this earlier)
            else e.Cancel = true; // You're not allowed to close while running the wizard, only when finished
            base.OnClosing(e);
        }
    }
}
