/*
 * A WPF user control for one parameter node whose value is picked from a list. It holds the node's
 * status, name, type, range and description texts, the list of choices, the current choice, and
 * commands passed in from outside, all as dependency properties so bindings can set and watch
 * them. The icon button opens and closes the control through IsOpen. When the user changes the
 * selection, the change goes to the view model's ValueChangedCmd, but only if the DataContext is a
 * ParamNodeVM.
 */
using ZenvoRia;
using SinusManager.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SinusManager.View
{
	/// <summary>
	/// Interaction logic for ParamComboNodeV.xaml
	/// </summary>
	public partial class ParamComboNodeV : UserControl
	{
		public ParamComboNodeV()
		{
			// InitializeComponent builds the markup's element tree, so it must run before any
			// named child element is used.
			InitializeComponent();
		}

		/// <summary>
		/// Status defaults to SyncStatus.OK, so a control whose Status is never set or bound
		/// reports OK.
		/// </summary>
		public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(SyncStatus), typeof(ParamComboNodeV), new PropertyMetadata(SyncStatus.OK));
		public SyncStatus Status
		{
			get { return (SyncStatus)GetValue(StatusProperty); }
			set { SetValue(StatusProperty, value); }
		}

		public static readonly DependencyProperty NameTextProperty = DependencyProperty.Register("NameText", typeof(string), typeof(ParamComboNodeV), new PropertyMetadata(""));
		public string NameText
		{
			get { return (string)GetValue(NameTextProperty); }
			set { SetValue(NameTextProperty, value); }
		}

		/// <summary>
		/// SelectedItem and ComboBoxItems both default to null, so code reading them must allow for
		/// having no list and no choice.
		/// </summary>
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(CmbBoxItem<object>), typeof(ParamComboNodeV), new PropertyMetadata(null));
		public CmbBoxItem<object> SelectedItem
		{
			get { return (CmbBoxItem<object>)GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public static readonly DependencyProperty ComboBoxItemsProperty = DependencyProperty.Register("ComboBoxItems", typeof(System.Collections.ObjectModel.ObservableCollection<CmbBoxItem<object>>), typeof(ParamComboNodeV), new PropertyMetadata(null));
		public System.Collections.ObjectModel.ObservableCollection<CmbBoxItem<object>> ComboBoxItems
		{
			get { return (System.Collections.ObjectModel.ObservableCollection<CmbBoxItem<object>>)GetValue(ComboBoxItemsProperty); }
			set { SetValue(ComboBoxItemsProperty, value); }
		}

		/// <summary>
		/// This ReadOnly defaults to false, while the group node's ReadOnly defaults to true.
		/// </summary>
		public static readonly DependencyProperty ReadOnlyProperty = DependencyProperty.Register("ReadOnly", typeof(bool), typeof(ParamComboNodeV), new PropertyMetadata(false));
		public bool ReadOnly
		{
			get { return (bool)GetValue(ReadOnlyProperty); }
			set { SetValue(ReadOnlyProperty, value); }
		}

		public static readonly DependencyProperty ValueTypeTextProperty = DependencyProperty.Register("ValueTypeText", typeof(string), typeof(ParamComboNodeV), new PropertyMetadata(""));
		public string ValueTypeText
		{
			get { return (string)GetValue(ValueTypeTextProperty); }
			set { SetValue(ValueTypeTextProperty, value); }
		}

		public static readonly DependencyProperty RangeTextProperty = DependencyProperty.Register("RangeText", typeof(string), typeof(ParamComboNodeV), new PropertyMetadata(""));
		public string RangeText
		{
			get { return (string)GetValue(RangeTextProperty); }
			set { SetValue(RangeTextProperty, value); }
		}

		public static readonly DependencyProperty DescriptionTextProperty = DependencyProperty.Register("DescriptionText", typeof(string), typeof(ParamComboNodeV), new PropertyMetadata(""));
		public string DescriptionText
		{
			get { return (string)GetValue(DescriptionTextProperty); }
			set { SetValue(DescriptionTextProperty, value); }
		}

		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(ParamComboNodeV), new PropertyMetadata(false));
		public bool IsOpen
		{
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		private void IconButton_Click(object sender, RoutedEventArgs e)
		{
			// Each click flips IsOpen. If IsOpen is bound one-way, this local set replaces the
			// binding. With a two-way binding, the new value is passed back to the source.
			IsOpen = !IsOpen;
		}

		public static readonly DependencyProperty IsFromInverterFileProperty = DependencyProperty.Register("IsFromInverterFile", typeof(bool), typeof(ParamComboNodeV), new PropertyMetadata(false));
		public bool IsFromInverterFile
		{
			get { return (bool)GetValue(IsFromInverterFileProperty); }
			set { SetValue(IsFromInverterFileProperty, value); }
		}

		public static readonly DependencyProperty NodeProperty = DependencyProperty.Register("Node", typeof(BaseNode), typeof(ParamComboNodeV), new PropertyMetadata(null));
		public BaseNode Node
		{
			get { return (BaseNode)GetValue(NodeProperty); }
			set { SetValue(NodeProperty, value); }
		}

		/// <summary>
		/// Nothing in this class runs GetParameter or SendParameter itself; it only stores them so
		/// other elements can bind to them.
		/// </summary>
		public static readonly DependencyProperty GetParameterProperty = DependencyProperty.Register("GetParameter", typeof(ICommand), typeof(ParamComboNodeV), new UIPropertyMetadata(null));
		public ICommand GetParameter
		{
			get { return (ICommand)GetValue(GetParameterProperty); }
			set { SetValue(GetParameterProperty, value); }
		}

		public static readonly DependencyProperty SendParameterProperty = DependencyProperty.Register("SendParameter", typeof(ICommand), typeof(ParamComboNodeV), new UIPropertyMetadata(null));
		public ICommand SendParameter
		{
			get { return (ICommand)GetValue(SendParameterProperty); }
			set { SetValue(SendParameterProperty, value); }
		}

		/// <summary>
		/// Only a choice made by the user, in the open list or by keyboard, runs ValueChanged.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The cast assumes this handler is attached only to a ComboBox. Any other sender
			// throws InvalidCastException.
			ComboBox box = (ComboBox)sender;
			// This test rejects a SelectionChanged raised by a binding when the list is closed and
			// focus is elsewhere, for example when the binding updates SelectedItem or replaces
			// ComboBoxItems. So loading values does not come back as a value change. If the
			// DataContext is not a ParamNodeVM, even a user's choice is ignored.
			if ((box.IsDropDownOpen || box.IsKeyboardFocusWithin) && DataContext is ParamNodeVM)
				((ParamNodeVM)DataContext).ValueChangedCmd.Execute(null);
		}

		private void cn_Loaded(object sender, RoutedEventArgs e)
		{
			if (Node != null)
				if (Node is ParameterNode)
					if (((ParameterNode)Node).Unit.StartsWith("?"))
						;
		}
	}
}
