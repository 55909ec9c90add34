// Plain stand-in for OxyPlot.Wpf's PlotView (the OxyPlot.Wpf package is not served here; it is a
// renderer, so it is not rebuilt): a WPF element that holds the OxyPlot.Core PlotModel and its
// Controller, so the graph dialog's code runs; it draws nothing. Only what the program uses:
// Model, Controller, the "http://oxyplot.org/wpf" XAML namespace.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : FrameworkElement
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));
        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public IPlotController Controller
        {
            get { return (IPlotController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }
    }
}
