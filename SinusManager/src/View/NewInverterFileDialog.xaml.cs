/*
 * Code-behind for a dialog that creates a new inverter file. It suggests the next free
 * "Untitled-N" name, lets the user pick a version from ComboBoxItems, and on confirm passes both
 * to ComPortManager.NewInverterFile. The chosen index is kept in Globals.LastCreatedVersion so the
 * next dialog preselects it, which means ComboBoxItems must be filled before the combo box loads.
 */
using WelreLor;
using ZenvoRia;
using SinusManager.ViewModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SinusManager.View
{
    public partial class NewInverterFileDialog : Window
    {
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(NewInverterFileDialog), new PropertyMetadata("NULL"));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(CmbBoxItem<Version>), typeof(NewInverterFileDialog), new PropertyMetadata(null));

        public static readonly DependencyProperty ComboBoxItemsProperty =
            DependencyProperty.Register("ComboBoxItems", typeof(ObservableCollection<CmbBoxItem<Version>>), typeof(NewInverterFileDialog), new PropertyMetadata(null));

        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }
        public CmbBoxItem<Version> SelectedItem
        {
            get { return (CmbBoxItem<Version>)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        public ObservableCollection<CmbBoxItem<Version>> ComboBoxItems
        {
            get { return (ObservableCollection<CmbBoxItem<Version>>)GetValue(ComboBoxItemsProperty); }
            set { SetValue(ComboBoxItemsProperty, value); }
        }

        /// <summary>
        /// The number is one more than the largest found after removing "Untitled-" from existing
        /// file names, and names that don't parse are skipped. For files Untitled-1, Config and
        /// Untitled-3 the reverse scan reaches counter 4, giving Untitled-4. With no numbered files
        /// it stays Untitled-1.
        /// </summary>
        public NewInverterFileDialog()
        {
            int counter = 1;
            for (int i=ComPortManager.ComPortPanel.InverterFiles.Count - 1; i >= 0; i--)
            {
                var name = ComPortManager.ComPortPanel.InverterFiles[i].Name.Replace("Untitled-", "");
                int num = -5;
                if (!int.TryParse(name, out num)) continue;
                if (num < counter) continue;
                counter = num + 1;
            }
            // FileName is set before InitializeComponent, so it already holds the suggestion, not
            // the "NULL" default, when the XAML loads.
            FileName = "Untitled-" + counter.ToString();
            InitializeComponent();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The index saved here is what ComboBox_Loaded uses to preselect the version next
            // time.
            Globals.LastCreatedVersion = ComboBoxItems.IndexOf(SelectedItem);
            ComPortManager.NewInverterFile(FileName, SelectedItem.Value);
            Close();
        }

        void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            SelectedItem = ComboBoxItems[Globals.LastCreatedVersion];
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).Focus();
            Keyboard.Focus((TextBox)sender);
            // Selecting all lets typing replace the suggested name outright.
            txtBox.SelectAll();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
