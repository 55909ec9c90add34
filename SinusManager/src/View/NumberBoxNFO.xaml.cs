/*
 * Shows a modal number prompt through the static Show method and returns the outcome as a
 * NumberBoxResult. Show creates the window, owned by MainWindow.instance, and fills in the text,
 * limits and start value before blocking on ShowDialog. Typed input is limited to digits. Ok
 * clamps Value into Min..Max, marks the result Yes and closes the window. Closing it any other way
 * leaves the result at Cancel.
 */
using SinusManager.Resources;
using System;
using System.Windows;
using System.Windows.Input;

namespace SinusManager.View
{
    /// <summary>
    /// A message box that asks for a whole number between a minimum and a maximum.
    /// </summary>
    public partial class NumberBoxNFO : Window
    {
        /// <summary>
        /// Result is Yes when the number was confirmed, otherwise Cancel; Value holds the number.
        /// </summary>
        public struct NumberBoxResult
        {
            public MessageBoxResult Result { get; set; }
            public int Value { get; set; }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(NumberBoxNFO), new PropertyMetadata(""));
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(NumberBoxNFO), new PropertyMetadata(0));
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Min", typeof(int), typeof(NumberBoxNFO), new PropertyMetadata(0));
        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(int), typeof(NumberBoxNFO), new PropertyMetadata(0));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public int Min
        {
            get { return (int)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        public int Max
        {
            get { return (int)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        /// <summary>
        /// Starts as Cancel, so closing the window without Ok returns Cancel together with whatever
        /// Value then holds.
        /// </summary>
        private MessageBoxResult result = MessageBoxResult.Cancel;

        public NumberBoxNFO()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, and only then are result and Value read. Both
        /// fields are read even on Cancel, so a caller must check Result before using Value.
        /// </summary>
        public static NumberBoxResult Show(string text, string title, int min, int max, int defaultValue)
        {
            NumberBoxNFO box = new NumberBoxNFO()
            {
                Owner = MainWindow.instance,
                Title = title,
                Text = text,
                Min = min,
                Max = max,
                Value = defaultValue
            };
            box.ShowDialog();
            return new NumberBoxResult() { Result = box.result, Value = box.Value };
        }

        /// <summary>
        /// IntegerRegex matches any non-digit, so a match marks the input as handled and the
        /// character is dropped. This also blocks a minus sign, so a negative number cannot be
        /// typed even when Min is below zero.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Generic.IntegerRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// Clamping example with Min 1, Max 10 and Value 25: Math.Min(10, 25) gives 10, then
        /// Math.Max(1, 10) gives 10. If Min is above Max, the outer Math.Max always yields Min.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The typed number is kept within Min and Max.
            Value = Math.Max(Min, Math.Min(Max, Value));
            // The result is set before Close so that Show, which resumes once the window closes,
            // reads Yes.
            result = MessageBoxResult.Yes;
            Close();
        }
    }
}
