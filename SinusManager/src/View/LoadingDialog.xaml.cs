/*
 * Shows a waiting window with two strings that its markup can bind to. Both default to an empty
 * string, so the window shows blank text rather than null until a caller sets them.
 */
using System.Windows;

namespace SinusManager.View
{
    /// <summary>
    /// Shown while a long command runs; the DataContext is the MainViewModel, whose LoadAnimAngle
    /// turns the spinner.
    /// </summary>
    public partial class LoadingDialog : Window
    {
        /// <summary>
        /// The metadata default "" applies to every instance until SetValue is called on that
        /// instance.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(LoadingDialog), new PropertyMetadata(""));
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(LoadingDialog), new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public LoadingDialog()
        {
            InitializeComponent();
        }
    }
}
