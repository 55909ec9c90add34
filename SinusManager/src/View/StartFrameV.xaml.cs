using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Interaction logic for StartFrameV.xaml
    /// </summary>
    public partial class StartFrameV : UserControl
    {
        public StartFrameV()
        {
            InitializeComponent();
        }
    }
}
