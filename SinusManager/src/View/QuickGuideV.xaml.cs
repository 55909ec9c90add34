/*
 * A user control whose code-behind only loads its markup and exposes one bool dependency property,
 * Closeable, which defaults to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for QuickGuideV.xaml
    /// </summary>
    public partial class QuickGuideV : UserControl
    {
        #region Dependency Property
        /// <summary>
        /// Registered with default true, so Closeable stays true unless a caller or binding sets
        /// it.
        /// </summary>
        public static readonly DependencyProperty CloseableProperty =
            DependencyProperty.Register("Closeable", typeof(bool), typeof(QuickGuideV), new PropertyMetadata(true));

        public bool Closeable
        {
            get { return (bool)GetValue(CloseableProperty); }
            set { SetValue(CloseableProperty, value); }
        }
        #endregion

        public QuickGuideV()
        {
            InitializeComponent();
        }
    }
}
