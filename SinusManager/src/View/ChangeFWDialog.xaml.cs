/*
 * Holds the state for a WPF window in which a firmware version is chosen for one inverter.
 * ComboBoxItems supplies the versions on offer, and SelectedItem holds the chosen entry.
 * Confirming passes the selected version and inverterBase to ComPortManager.ChangeFW and then
 * closes the window. Cancelling only closes it, so no firmware change is requested.
 */
using Microsoft.Win32;
using ZenvoRia;
using SinusManager.ViewModel;
using System;
using Version = ZenvoRia.Version;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Логика взаимодействия для ChangeFWDialog.xaml
    /// </summary>
    public partial class ChangeFWDialog : Window
    {
        public ChangeFWDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is a plain public field, not a dependency property, so data bindings cannot see it.
        /// Only Confirm_Click reads it, so it must be assigned before the user confirms.
        /// </summary>
        public InverterBaseVM inverterBase;
        
         /// <summary>
         /// Until a value is set, this returns the literal string "NULL" from the registered
         /// default, not a null reference.
         /// </summary>
         public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }

        // Using a DependencyProperty as the underlying storage for the FileName property.
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(ChangeFWDialog), new PropertyMetadata("NULL"));

        public CmbBoxItem<Version> SelectedItem
        {
            get { return (CmbBoxItem<Version>)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(CmbBoxItem<Version>), typeof(ChangeFWDialog), new PropertyMetadata(null));

        /// <summary>
        /// The property is registered without metadata, so it is null until a collection is
        /// assigned.
        /// </summary>
        public ObservableCollection<CmbBoxItem<Version>> ComboBoxItems
        {
            get { return (ObservableCollection<CmbBoxItem<Version>>)GetValue(ComboBoxItemsProperty); }
            set { SetValue(ComboBoxItemsProperty, value); }
        }

        // Using a DependencyProperty as the underlying storage for the ComboBoxItems property.
        public static readonly DependencyProperty ComboBoxItemsProperty =
            DependencyProperty.Register("ComboBoxItems", typeof(ObservableCollection<CmbBoxItem<Version>>), typeof(ChangeFWDialog));

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// SelectedItem must be set before this runs, because SelectedItem.Value is read without a
        /// null check. The ChangeFW call comes before Close, so the window is still open while the
        /// request is made.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ComPortManager.ChangeFW(inverterBase, SelectedItem.Value);
            this.Close();
        }

        /// <summary>
        /// No handling is added here, so closing from the title bar acts like Cancel and requests
        /// nothing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
