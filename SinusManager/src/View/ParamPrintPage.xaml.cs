using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// One printed page of an inverter's parameters, in two columns that the report fills.
    /// </summary>
    public partial class ParamPrintPage : UserControl
    {
        public ParamPrintPage()
        {
            InitializeComponent();
        }
    }
}
