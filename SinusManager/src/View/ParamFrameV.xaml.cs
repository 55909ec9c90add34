using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// Логика взаимодействия для ParamFrameV.xaml
    /// </summary>
    public partial class ParamFrameV : UserControl
    {
        public ParamFrameV()
        {
            // Loads the XAML; the treeview field is null until this runs.
            InitializeComponent();
        }
    }
}
