/*
 * A XAML behavior that scrolls a TextBox to the line holding the caret whenever its text changes.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    //Xaml
    //<TextBox ...>
    //    <i:Interaction.Behaviors>
    //        <local:AutoScrollBehavior/>
    //    </i:Interaction.Behaviors>
    //</TextBox>
    public sealed class AutoScrollBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.TextChanged += AutoScroll;
        }

        protected override void OnDetaching()
        {
            // Unhooking on detach stops a removed behavior from still scrolling its old TextBox.
            AssociatedObject.TextChanged -= AutoScroll;
            base.OnDetaching();
        }

        private void AutoScroll(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;
            // Any error from the line lookup or the scroll is swallowed, so a text change is never
            // interrupted.
            try
            {
                tb.ScrollToLine(tb.GetLineIndexFromCharacterIndex(tb.SelectionStart));
            }
            catch 
            { }
        }
    }
}
