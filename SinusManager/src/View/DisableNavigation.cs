/*
 * An attached property for Frame that hides its navigation bar and, after each navigation, drops
 * the page just left from the back stack, so Back has nothing to return to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SinusManager.View
{
    public static class DisableNavigation
    {
        public static readonly DependencyProperty DisableProperty = DependencyProperty.RegisterAttached("Disable", typeof(bool), typeof(DisableNavigation), new PropertyMetadata(false, DisableChanged));

        public static bool GetDisable(DependencyObject o)
        {
            return (bool)o.GetValue(DisableProperty);
        }
        public static void SetDisable(DependencyObject o, bool value)
        {
            o.SetValue(DisableProperty, value);
        }

        /// <summary>
        /// The new value is not read: any change hooks Navigated and hides the bar, and the cast
        /// needs the property to be set on a Frame.
        /// </summary>
        public static void DisableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Frame frame = (Frame)sender;
            frame.Navigated += DontNavigate;
            frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }

        public static void DontNavigate(object sender, NavigationEventArgs e)
        {
            Frame frame = (Frame)sender;
            frame.NavigationService.RemoveBackEntry();
        }
    }
}
