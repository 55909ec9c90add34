/*
 * Three dependency properties hold the prompt text, the list of target inverters and the chosen
 * target, so the window's markup can bind to them. The caller sets DialogText and ComboBoxItems,
 * calls Update when the list has changed, then shows the dialog modally and reads the result.
 */
using SinusManager.ViewModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace SinusManager.View
{
    /// <summary>
    /// Asks for the inverter to copy parameters to or from. ShowDialog returns true for Copy and
    /// false for Cancel or closing the window.
    /// </summary>
    public partial class CopyParametersDialog : Window
    {
        public static readonly DependencyProperty DialogTextProperty =
            DependencyProperty.Register("DialogText", typeof(string), typeof(CopyParametersDialog), new PropertyMetadata(""));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(CmbBoxItem<object>), typeof(CopyParametersDialog), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to null, so the list stays empty until a caller assigns a collection.
        /// </summary>
        public static readonly DependencyProperty ComboBoxItemsProperty =
            DependencyProperty.Register("ComboBoxItems", typeof(ObservableCollection<CmbBoxItem<object>>), typeof(CopyParametersDialog), new PropertyMetadata(null));

        public string DialogText
        {
            get { return (string)GetValue(DialogTextProperty); }
            set { SetValue(DialogTextProperty, value); }
        }
        public CmbBoxItem<object> SelectedItem
        {
            get { return (CmbBoxItem<object>)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        public ObservableCollection<CmbBoxItem<object>> ComboBoxItems
        {
            get { return (ObservableCollection<CmbBoxItem<object>>)GetValue(ComboBoxItemsProperty); }
            set { SetValue(ComboBoxItemsProperty, value); }
        }

        public CopyParametersDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Redraws the target list after the caller has filled it.
        /// </summary>
        public void Update()
        {
            // Refresh rebuilds the view of the items. This shows entries whose Value changed in
            // place, which the collection itself does not report.
            comboBox.Items.Refresh();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it, so no Close
            // call is needed.
            DialogResult = true;
        }
    }
}
