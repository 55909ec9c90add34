/*
 * A WPF user control for a group of parameters. It shares Status, NameText, IsOpen, Node and
 * ReadOnly with the combo node, but it has no list of choices and no commands. Instead it shows a
 * child-count text, and its icon button opens and closes the group through IsOpen.
 */
using ZenvoRia;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
	/// <summary>
	/// Interaction logic for ParamGroupNodeV.xaml
	/// </summary>
	public partial class ParamGroupNodeV : UserControl
	{
		public ParamGroupNodeV()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(SyncStatus), typeof(ParamGroupNodeV), new PropertyMetadata(SyncStatus.OK));
		public SyncStatus Status
		{
			get { return (SyncStatus)GetValue(StatusProperty); }
			set { SetValue(StatusProperty, value); }
		}

		public static readonly DependencyProperty NameTextProperty = DependencyProperty.Register("NameText", typeof(string), typeof(ParamGroupNodeV), new PropertyMetadata(""));
		public string NameText
		{
			get { return (string)GetValue(NameTextProperty); }
			set { SetValue(NameTextProperty, value); }
		}

		/// <summary>
		/// ChildCount is a string, not a number, and it defaults to the literal text "{ Empty }",
		/// so any count must be set as ready-made text.
		/// </summary>
		public static readonly DependencyProperty ChildCountProperty = DependencyProperty.Register("ChildCount", typeof(string), typeof(ParamGroupNodeV), new PropertyMetadata("{ Empty }"));
		public string ChildCount
		{
			get { return (string)GetValue(ChildCountProperty); }
			set { SetValue(ChildCountProperty, value); }
		}

		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(ParamGroupNodeV), new PropertyMetadata(false));
		public bool IsOpen
		{
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		private void IconButton_Click(object sender, RoutedEventArgs e)
		{
			// Each click flips IsOpen. A one-way binding on IsOpen is replaced by this local
			// value, while a two-way binding passes the value back to the source.
			IsOpen = !IsOpen;
		}

		public static readonly DependencyProperty NodeProperty = DependencyProperty.Register("Node", typeof(BaseNode), typeof(ParamGroupNodeV), new PropertyMetadata(null));
		public BaseNode Node
		{
			get { return (BaseNode)GetValue(NodeProperty); }
			set { SetValue(NodeProperty, value); }
		}

		/// <summary>
		/// ReadOnly defaults to true, so a group stays read-only unless it is set otherwise.
		/// </summary>
		public static readonly DependencyProperty ReadOnlyProperty = DependencyProperty.Register("ReadOnly", typeof(bool), typeof(ParamGroupNodeV), new PropertyMetadata(true));
		public bool ReadOnly
		{
			get { return (bool)GetValue(ReadOnlyProperty); }
			set { SetValue(ReadOnlyProperty, value); }
		}
	}
}
