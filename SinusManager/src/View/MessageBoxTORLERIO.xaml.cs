/*
 * A modal message box whose text, button captions, tooltips, visible buttons, error flag and
 * minimum width are all dependency properties. The static Show overloads build a dialog through
 * CreateDialog, which sets owner, title and text, applies a button layout, sets the error flag and
 * then calls UpdateWidth. UpdateWidth must run after ApplyButtonLayout, because it reads the three
 * Active flags that the layout sets. After ShowDialog returns, Result holds the value set by the
 * last button handler that ran, or MessageBoxResult.None if no button was clicked.
 */
using System.Windows;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for MessageBoxTORLERIO.xaml
    /// </summary>
    public partial class MessageBoxTORLERIO : Window
    {
        /// <summary>
        /// Bundles every option for Show(MsgBoxParams); a caption or tooltip left null or empty
        /// keeps the value already on the dialog.
        /// </summary>
        public struct MsgBoxParams
        {
            public string Title { get; set; }
            public string Text { get; set; }
            public NFOBoxButton ButtonLayout { get; set; }
            public bool IsError { get; set; }
            public string YesText { get; set; }
            public string YesToolTip { get; set; }
            public string NoText { get; set; }
            public string NoToolTip { get; set; }
            public string CancelText { get; set; }
            public string CancelToolTip { get; set; }
        }

        /// <summary>
        /// Empty constructor for MessageBoxTORLERIO.
        /// </summary>
        public MessageBoxTORLERIO()
        {
            // Runs before any layout is applied, so all three Active flags still hold their
            // default of true and MiniumWidth becomes 255.
            InitializeComponent();
            UpdateWidth();
        }

        /// <summary>
        /// Creates a MessageBoxTORLERIO instance with Title and Text.
        /// </summary>
        public MessageBoxTORLERIO(string text, string title) : this()
        {
            // Title is the Window's own title property.
            Title = title;
            Text = text;
        }

        /// <summary>
        /// MiniumWidth is computed again once the layout has set which buttons are active.
        /// </summary>
        public MessageBoxTORLERIO(string text, string title, NFOBoxButton buttonLayout, bool isError = false) : this(text, title)
        {
            // If buttonLayout matches no case in ApplyButtonLayout, the Active flags keep their
            // defaults and all three buttons stay active.
            ApplyButtonLayout(buttonLayout);
            IsError = isError;
            UpdateWidth();
        }

		// This is a static method that can be used to create a MessageBoxTORLERIO instance and show it as a dialog
        public static MessageBoxResult Show(string text, string title, NFOBoxButton buttonLayout, bool isError = false)
        {
            // Uses MainWindow.instance as the owner.
            return Show(MainWindow.instance, text, title, buttonLayout, isError);
        }

        public static MessageBoxResult Show(Window owner, string text, string title, NFOBoxButton buttonLayout, bool isError = false)
        {
            var dialog = CreateDialog(owner, text, title, buttonLayout, isError);
            dialog.ShowDialog();
            // Result is read after ShowDialog returns, so it reflects the handler that ran while
            // the dialog was open.
            return dialog.Result;
        }

        public static MessageBoxResult Show(MsgBoxParams msgBoxParams)
        {
            // Same default owner as the parameterless-owner overload.
            MessageBoxTORLERIO dialog = CreateDialog(MainWindow.instance, msgBoxParams);
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// The object initializer calls the parameterless constructor, so UpdateWidth has already
        /// run once with three active buttons; the call below corrects it for the chosen layout.
        /// </summary>
        private static MessageBoxTORLERIO CreateDialog(Window owner, MsgBoxParams msgBoxParams)
        {
            MessageBoxTORLERIO dialog = new MessageBoxTORLERIO
            {
                Owner = owner,
                Title = msgBoxParams.Title,
                Text = msgBoxParams.Text
            };

            // The layout runs before the caption overrides, so custom text wins; with OKCancel and
            // YesText "Save", the yes button shows "Save" instead of "OK". Reversing these steps
            // would lose the custom captions.
            dialog.ApplyButtonLayout(msgBoxParams.ButtonLayout);
            dialog.IsError = msgBoxParams.IsError;

            // An empty string counts as "not given", so a caption cannot be set to blank through
            // the params.
            if (!string.IsNullOrEmpty(msgBoxParams.YesText))
                dialog.YesText = msgBoxParams.YesText;
            if (!string.IsNullOrEmpty(msgBoxParams.NoText))
                dialog.NoText = msgBoxParams.NoText;
            if (!string.IsNullOrEmpty(msgBoxParams.CancelText))
                dialog.CancelText = msgBoxParams.CancelText;

            if (!string.IsNullOrEmpty(msgBoxParams.YesToolTip))
                dialog.YesToolTip = msgBoxParams.YesToolTip;
            if (!string.IsNullOrEmpty(msgBoxParams.NoToolTip))
                dialog.NoToolTip = msgBoxParams.NoToolTip;
            if (!string.IsNullOrEmpty(msgBoxParams.CancelToolTip))
                dialog.CancelToolTip = msgBoxParams.CancelToolTip;

            // Recomputed here because ApplyButtonLayout changed which buttons are active.
            dialog.UpdateWidth();

            return dialog;
        }

        /// <summary>
        /// Same path as the params overload but without caption or tooltip overrides.
        /// </summary>
        private static MessageBoxTORLERIO CreateDialog(Window owner, string text, string title, NFOBoxButton buttonLayout, bool isError = false)
        {
            MessageBoxTORLERIO dialog = new MessageBoxTORLERIO
            {
                Owner = owner,
                Title = title,
                Text = text
            };

            dialog.ApplyButtonLayout(buttonLayout);
            dialog.IsError = isError;
            dialog.UpdateWidth();

            return dialog;
        }

        /// <summary>
        /// Sets which buttons are active and their captions; the yes button doubles as the OK
        /// button. A layout only rewrites captions for the buttons it activates; for OK, NoText and
        /// CancelText keep whatever value they had.
        /// </summary>
        public void ApplyButtonLayout(NFOBoxButton buttonLayout)
        {
            switch (buttonLayout)
            {
                case NFOBoxButton.OK:
                    YesActive = true;
                    YesText = "OK";
                    NoActive = false;
                    CancelActive = false;
                    break;

                case NFOBoxButton.OKCancel:
                    YesActive = true;
                    YesText = "OK";
                    NoActive = false;
                    CancelText = "Cancel";
                    CancelActive = true;
                    break;

                case NFOBoxButton.YesNoCancel:
                    YesActive = true;
                    YesText = "Yes";
                    NoActive = true;
                    NoText = "No";
                    CancelText = "Cancel";
                    CancelActive = true;
                    break;

                case NFOBoxButton.YesNo:
                    YesActive = true;
                    YesText = "Yes";
                    NoActive = true;
                    NoText = "No";
                    CancelActive = false;
                    break;
            }
        }

        /// <summary>
        /// Counts the active buttons and maps the count to a width: 1 gives 175, 2 gives 195, 3
        /// gives 255. For YesNo, No and Yes are active, so the count is 2 and the width is 195.
        /// With zero active buttons no case matches and the width is left unchanged.
        /// </summary>
        public void UpdateWidth()
        {
            int activeButtons = 0;

            if (NoActive) activeButtons++;
            if (YesActive) activeButtons++;
            if (CancelActive) activeButtons++;

            switch (activeButtons)
            {
                case 1:
                    MiniumWidth = 175;
                    break;
                case 2:
                    MiniumWidth = 195;
                    break;
                case 3:
                    MiniumWidth = 255;
                    break;
            }
        }

        /// <summary>
        /// Stays MessageBoxResult.None until one of the click handlers below sets it.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            // The no button maps to DialogResult false and MessageBoxResult.No.
            DialogResult = false;
            Result = MessageBoxResult.No;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // Also handles the OK caption, so OK layouts report MessageBoxResult.Yes, not
            // MessageBoxResult.OK.
            DialogResult = true;
            Result = MessageBoxResult.Yes;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult stays null here; only Result tells a cancel apart from a closed window.
            DialogResult = null;
            Result = MessageBoxResult.Cancel;
        }

        #region Dependency Properties

        /// <summary>
        /// Shows the literal "NULL" when no text is ever set.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata("NULL"));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The yes button's default caption; ApplyButtonLayout overwrites it with "OK" or "Yes".
        /// </summary>
        public static readonly DependencyProperty YesTextProperty = DependencyProperty.Register("YesText", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata("Yes"));

        public string YesText
        {
            get { return (string)GetValue(YesTextProperty); }
            set { SetValue(YesTextProperty, value); }
        }

        public static readonly DependencyProperty YesToolTipProperty = DependencyProperty.Register("YesToolTip", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata(""));

        public string YesToolTip
        {
            get { return (string)GetValue(YesToolTipProperty); }
            set { SetValue(YesToolTipProperty, value); }
        }

        /// <summary>
        /// The three Active flags default to true, which is why a dialog built only with the
        /// parameterless constructor shows all three buttons.
        /// </summary>
        public static readonly DependencyProperty YesActiveProperty = DependencyProperty.Register("YesActive", typeof(bool), typeof(MessageBoxTORLERIO), new PropertyMetadata(true));

        public bool YesActive
        {
            get { return (bool)GetValue(YesActiveProperty); }
            set { SetValue(YesActiveProperty, value); }
        }

        public static readonly DependencyProperty NoTextProperty = DependencyProperty.Register("NoText", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata("No"));

        public string NoText
        {
            get { return (string)GetValue(NoTextProperty); }
            set { SetValue(NoTextProperty, value); }
        }

        public static readonly DependencyProperty NoToolTipProperty = DependencyProperty.Register("NoToolTip", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata(""));

        public string NoToolTip
        {
            get { return (string)GetValue(NoToolTipProperty); }
            set { SetValue(NoToolTipProperty, value); }
        }

        public static readonly DependencyProperty NoActiveProperty = DependencyProperty.Register("NoActive", typeof(bool), typeof(MessageBoxTORLERIO), new PropertyMetadata(true));

        public bool NoActive
        {
            get { return (bool)GetValue(NoActiveProperty); }
            set { SetValue(NoActiveProperty, value); }
        }

        public static readonly DependencyProperty CancelTextProperty = DependencyProperty.Register("CancelText", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata("Cancel"));

        public string CancelText
        {
            get { return (string)GetValue(CancelTextProperty); }
            set { SetValue(CancelTextProperty, value); }
        }

        public static readonly DependencyProperty CancelToolTipProperty = DependencyProperty.Register("CancelToolTip", typeof(string), typeof(MessageBoxTORLERIO), new PropertyMetadata(""));

        public string CancelToolTip
        {
            get { return (string)GetValue(CancelToolTipProperty); }
            set { SetValue(CancelToolTipProperty, value); }
        }

        public static readonly DependencyProperty CancelActiveProperty = DependencyProperty.Register("CancelActive", typeof(bool), typeof(MessageBoxTORLERIO), new PropertyMetadata(true));

        public bool CancelActive
        {
            get { return (bool)GetValue(CancelActiveProperty); }
            set { SetValue(CancelActiveProperty, value); }
        }

        /// <summary>
        /// The default of 195 never survives construction, because the constructor calls
        /// UpdateWidth.
        /// </summary>
        public static readonly DependencyProperty MiniumWidthProperty = DependencyProperty.Register("MiniumWidth", typeof(int), typeof(MessageBoxTORLERIO), new PropertyMetadata(195));

        public int MiniumWidth
        {
            get { return (int)GetValue(MiniumWidthProperty); }
            set { SetValue(MiniumWidthProperty, value); }
        }

        /// <summary>
        /// Set by every Show overload and by the four-argument constructor; it defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register("IsError", typeof(bool), typeof(MessageBoxTORLERIO), new PropertyMetadata(false));

        public bool IsError
        {
            get { return (bool)GetValue(IsErrorProperty); }
            set { SetValue(IsErrorProperty, value); }
        }

        #endregion
    }
}
