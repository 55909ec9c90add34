using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SinusManager.ViewModel;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for G2FlashWizardDialog.xaml
    /// </summary>
    public partial class G2FlashWizardDialog : Window
    {
        public G2FlashWizardDialog()
        {
            InitializeComponent();
        }

        private void DSPBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same as the CoP box: put the caret after the last character, then scroll to it so
            // the end of the text stays visible.
            dspBox.CaretIndex = dspBox.Text.Length;
            Rect caretRect = dspBox.GetRectFromCharacterIndex(dspBox.CaretIndex);
            dspBox.ScrollToHorizontalOffset(caretRect.Right);
        }

        private void CoPBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            copBox.CaretIndex = copBox.Text.Length;
            Rect caretRect = copBox.GetRectFromCharacterIndex(copBox.CaretIndex);
            copBox.ScrollToHorizontalOffset(caretRect.Right);
        }

        /// <summary>
        /// Each wizard step selects the tab item of the same name. A value not listed here leaves
        /// the current tab selected.
        /// </summary>
        public void GoToPage(G2WizardPages page)
        {
            switch (page)
            {
                case G2WizardPages.START:
                    Tabs.SelectedItem = START;
                    break;

                case G2WizardPages.DETECTRESET:
                    Tabs.SelectedItem = DETECTRESET;
                    break;

                case G2WizardPages.COPRESET:
                    Tabs.SelectedItem = COPRESET;
                    break;

                case G2WizardPages.DSPRESET:
                    Tabs.SelectedItem = DSPRESET;
                    break;

                case G2WizardPages.PROGRAMCOP:
                    Tabs.SelectedItem = PROGRAMCOP;
                    break;

                case G2WizardPages.PROGRAMDSP:
                    Tabs.SelectedItem = PROGRAMDSP;
                    break;

                case G2WizardPages.SUCCESS:
                    Tabs.SelectedItem = SUCCESS;
                    break;

                case G2WizardPages.FAIL:
                    Tabs.SelectedItem = FAIL;
                    break;
            }
        }

        /// <summary>
        /// DataContext must be a G2FlashWizardVM, or this cast throws on any close attempt,
        /// including Alt + F4.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!((G2FlashWizardVM)DataContext).IsInstalling) Owner = null; // Solves odd foreign page showing when parent window closed (we closed this earlier)
            else e.Cancel = true; // You're not allowed to close while running the wizard, only when finished
            base.OnClosing(e);
        }
    }
}
