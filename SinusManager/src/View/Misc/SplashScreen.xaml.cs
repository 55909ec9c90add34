/*
 * Code-behind for a WPF splash window whose constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace SinusManager.View.Misc
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
