/*
 * Code-behind for a WPF user control that shows one parameter. Dependency properties carry its
 * name, unit, value, type, range, description, sync status and commands from the binding source.
 * Event handlers pass edits to the view model in the DataContext: typing marks the value changed,
 * and losing focus runs LostFocusCmd. Enter sends the value through ParamTextNodeVM and saves the
 * caret position, so ValueFormatted can restore it after the view model reformats the text.
 */
using CommunityToolkit.Mvvm.Input;
using static SinusManager.Resources.Generic;
using SinusManager.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for ParamNodeV.xaml
    /// </summary>
    public partial class ParamNodeV : UserControl
    {
        #region Attached properties
        /// <summary>
        /// These registrations back the CLR wrappers below so XAML can bind them. Defaults are
        /// SyncStatus.OK for Status, true for ReadOnly, false for the three flags, empty strings
        /// for the texts and null for the commands.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            "Status", typeof(SyncStatus), typeof(ParamNodeV), new PropertyMetadata(SyncStatus.OK));

        public static readonly DependencyProperty NameTextProperty = DependencyProperty.Register(
            "NameText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty UnitTextProperty = DependencyProperty.Register(
            "UnitText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty ValueTextProperty = DependencyProperty.Register(
            "ValueText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty ReadOnlyProperty = DependencyProperty.Register(
            "ReadOnly", typeof(bool), typeof(ParamNodeV), new PropertyMetadata(true));

        public static readonly DependencyProperty ValueTypeTextProperty = DependencyProperty.Register(
            "ValueTypeText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty RangeTextProperty = DependencyProperty.Register(
            "RangeText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty DescriptionTextProperty = DependencyProperty.Register(
            "DescriptionText", typeof(string), typeof(ParamNodeV), new PropertyMetadata(""));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(ParamNodeV), new PropertyMetadata(false));

        public static readonly DependencyProperty IsFromInverterFileProperty = DependencyProperty.Register(
            "IsFromInverterFile", typeof(bool), typeof(ParamNodeV), new PropertyMetadata(false));

        public static readonly DependencyProperty IsMonitoringProperty = DependencyProperty.Register(
            "IsMonitoring", typeof(bool), typeof(ParamNodeV), new PropertyMetadata(false));

        public static readonly DependencyProperty GetParameterProperty =
            DependencyProperty.Register("GetParameter", typeof(ICommand), typeof(ParamNodeV),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty SendParameterProperty =
            DependencyProperty.Register("SendParameter", typeof(ICommand), typeof(ParamNodeV),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty AddToMonitorProperty =
            DependencyProperty.Register("AddToMonitor", typeof(ICommand), typeof(ParamNodeV),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Typed as RelayCommand, not ICommand; the constructor assigns it a command that runs
        /// EnterPressed.
        /// </summary>
        public static readonly DependencyProperty EnterPressedCmdProperty =
            DependencyProperty.Register("EnterPressedCmd", typeof(RelayCommand), typeof(ParamNodeV),
                new UIPropertyMetadata(null));

        #endregion

        public SyncStatus Status
        {
            get { return (SyncStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public string NameText
        {
            get { return (string)GetValue(NameTextProperty); }
            set { SetValue(NameTextProperty, value); }
        }

        public string UnitText
        {
            get { return (string)GetValue(UnitTextProperty); }
            set { SetValue(UnitTextProperty, value); }
        }

        public string ValueText
        {
            get { return (string)GetValue(ValueTextProperty); }
            set { SetValue(ValueTextProperty, value); }
        }

        public bool ReadOnly
        {
            get { return (bool)GetValue(ReadOnlyProperty); }
            set { SetValue(ReadOnlyProperty, value); }
        }

        public string ValueTypeText
        {
            get { return (string)GetValue(ValueTypeTextProperty); }
            set { SetValue(ValueTypeTextProperty, value); }
        }

        public string RangeText
        {
            get { return (string)GetValue(RangeTextProperty); }
            set { SetValue(RangeTextProperty, value); }
        }

        public string DescriptionText
        {
            get { return (string)GetValue(DescriptionTextProperty); }
            set { SetValue(DescriptionTextProperty, value); }
        }

        /// <summary>
        /// Each click flips IsOpen, so two clicks return it to its previous value.
        /// </summary>
        private void IconButton_Click(object sender, RoutedEventArgs e)
        {
            IsOpen = !IsOpen;
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set
            {
                SetValue(IsOpenProperty, value);
            }
        }

        public bool IsFromInverterFile
        {
            get { return (bool)GetValue(IsFromInverterFileProperty); }
            set
            {
                SetValue(IsFromInverterFileProperty, value);
            }
        }

        public bool IsMonitoring
        {
            get { return (bool)GetValue(IsMonitoringProperty); }
            set
            {
                SetValue(IsMonitoringProperty, value);
            }
        }

        public ICommand GetParameter
        {
            get { return (ICommand)GetValue(GetParameterProperty); }
            set { SetValue(GetParameterProperty, value); }
        }

        public ICommand SendParameter
        {
            get { return (ICommand)GetValue(SendParameterProperty); }
            set { SetValue(SendParameterProperty, value); }
        }

        public ICommand AddToMonitor
        {
            get { return (ICommand)GetValue(AddToMonitorProperty); }
            set { SetValue(AddToMonitorProperty, value); }
        }

        public ParamNodeV()
        {
            InitializeComponent();
            // The lambda captures this instance, so Enter always acts on this control's own
            // DataContext and ValueBox.
            EnterPressedCmd = new RelayCommand(() => EnterPressed());
        }

        //Selects all text on focus gain
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The as cast gives null for a sender that is not a TextBox, so this handler belongs
            // only on TextBox elements. SelectAll lets typing replace the whole value.
            TextBox tb = sender as TextBox;
            tb.SelectAll();
        }

        private void unitBox_Loaded(object sender, RoutedEventArgs e)
        {
            // A unit text starting with a question mark has its text and tooltip rebound to
            // bindings from BindingManager. The check runs once, when the box loads, so later
            // changes to the unit text are not checked again.
            if (unitBox.Text.StartsWith("?"))
            {
                unitBox.SetBinding(TextBox.TextProperty, BindingManager.GetRegUnitBinding());
                unitBox.SetBinding(TextBox.ToolTipProperty, BindingManager.GetRegUnitToolTipBinding());
            }
        }

        /// <summary>
        /// EnterPressed saves the caret position here and ValueFormatted restores it. It starts at
        /// 0, so calling ValueFormatted before any Enter puts the caret at 0.
        /// </summary>
        int caretIndex = 0;
        private void EnterPressed()
        {
            if (this.DataContext is ParamTextNodeVM)
            {
                // The caret is saved before SendParameter because the value text may be rewritten
                // afterwards. Any other DataContext type makes Enter do nothing.
                caretIndex = ValueBox.CaretIndex;
                (DataContext as ParamTextNodeVM).SendParameter();
            }   
        }

        /// <summary>
        /// ValueChangedCmd runs with a null parameter once for each change made while the box has
        /// keyboard focus.
        /// </summary>
        private void ValueBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing marks the value as modified; values read from the inverter do not.
            if (ValueBox.IsKeyboardFocused && DataContext is ParamNodeVM)
                (DataContext as ParamNodeVM).ValueChangedCmd.Execute(null);
        }

        private void ValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // This runs for any ParamNodeVM, apart from the Enter path, so a value left by Tab or
            // a click still reaches the view model's focus handling.
            if (DataContext is ParamNodeVM)
                (DataContext as ParamNodeVM).LostFocusCmd.Execute(null);
        }

        /// <summary>
        /// The view model calls this through its ValueFormattedCmd, which Grid_Loaded installs. It
        /// runs LostFocus and then restores the caret saved on Enter: a caret at 3 before Enter is
        /// back at 3 after reformatting.
        /// </summary>
        private void ValueFormatted()
        {
            if (this.DataContext is ParamTextNodeVM)
            {
                (DataContext as ParamTextNodeVM).LostFocus();
                ValueBox.CaretIndex = caretIndex;
            }
        }

        public RelayCommand EnterPressedCmd
        {
            get { return (RelayCommand)GetValue(EnterPressedCmdProperty); }
            set { SetValue(EnterPressedCmdProperty, value); }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // This must run before the view model invokes ValueFormattedCmd. Each load replaces
            // the command with a new one tied to this control. A DataContext that is not
            // ParamTextNodeVM gets no command.
            if(DataContext is ParamTextNodeVM) (DataContext as ParamTextNodeVM).ValueFormattedCmd = new RelayCommand(() => ValueFormatted());
        }

        public void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true discards the typed text, so input matching DecimalRegex is
            // blocked and other input passes. The pattern therefore describes what to reject.
            e.Handled = DecimalRegex.IsMatch(e.Text);
        }

        private void SetCurrentTimeClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is ParamTextNodeVM)
            {
                ParamTextNodeVM vm = DataContext as ParamTextNodeVM;
                // The value is whole seconds since the Unix epoch, widened from long to double.
                // The model's RealValue is set first, then ValueToText turns the same number into
                // the displayed text, so both agree. NodeM must be a ZenvoRia.ParameterNode for
                // the as cast to give a usable node.
                double now = DateTimeOffset.Now.ToUnixTimeSeconds();
                (vm.NodeM as ZenvoRia.ParameterNode).RealValue = now;
                vm.Value = vm.ValueToText(now);
            }            
        }
    }
}
