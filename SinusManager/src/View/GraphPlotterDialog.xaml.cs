/*
 * Hosts the view model's OxyPlot chart in a window and overlays a canvas with two black marker
 * lines: a vertical one at the time elapsed since the view model's StartTime, and a horizontal one
 * at value zero. Window_Loaded takes the axes and model from the DataContext and subscribes to
 * both axes' TransformChanged, so it must run before any repositioning can happen. Window size and
 * position are mirrored into the shared GraphDialogSize and GraphDialogPoint globals, and settings
 * are saved on closing.
 */
using OxyPlot;
using OxyPlot.Axes;
using static SinusManager.Resources.Generic;
using SinusManager.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static WelreLor.Globals;

namespace SinusManager.View
{
    public partial class GraphPlotterDialog : Window
    {
        #region Fields
        #region WPF Fields
        Grid presentLine;
        Grid zeroLine;
        #endregion

        #region Other Fields
        PlotModel model;
        Axis horizontalAxis;
        Axis verticalAxis;

        List<FrameworkElement> canvasElements = new List<FrameworkElement>();

        public bool IsClosed = false;
        #endregion
        #endregion

        public GraphPlotterDialog()
        {
            InitializeComponent();
            Width = GraphDialogSize.Width;
            Height = GraphDialogSize.Height;
            // A saved point of (0,0) means nothing was stored yet, so WPF's default placement is
            // kept.
            if (GraphDialogPoint.X != 0 || GraphDialogPoint.Y != 0)
            {
                Left = GraphDialogPoint.X;
                Top = GraphDialogPoint.Y;
            }
        }

        #region Private Functions
        #region Event-Driven Functions
        /// <summary>
        /// Text matching IntegerRegex is marked handled, which stops it from reaching the text box.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = IntegerRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// Runs on every pan or zoom of either axis, so the overlay lines stay aligned with the
        /// data coordinates.
        /// </summary>
        private void HandleTransformChanged(object sender, EventArgs e)
        {
            var now = DateTime.Now;
            var span = now.Subtract(((GraphPlotterDialogVM)DataContext).StartTime);
            // Example: 12.5 s after StartTime, the line's left edge goes to the screen X of 12.5
            // and its top to the visible maximum, so its 10000 px height reaches down past the
            // plot.
            var point = horizontalAxis.Transform(span.TotalSeconds, verticalAxis.ClipMaximum, verticalAxis);
            Canvas.SetLeft(presentLine, point.X);
            Canvas.SetTop(presentLine, point.Y);

            // Starts at the left visible edge at data value 0, and the 10000 px width runs
            // rightward across the plot.
            point = horizontalAxis.Transform(horizontalAxis.ClipMinimum, 0, verticalAxis);
            Canvas.SetLeft(zeroLine, point.X);
            Canvas.SetTop(zeroLine, point.Y);

            //Graph clipping
            if (model != null)
            {
                // Clipping to the plot area hides the oversized marker lines outside the axes.
                Rect rect = new Rect(model.PlotArea.Left, model.PlotArea.Top, model.PlotArea.Width, model.PlotArea.Height);
                canvas.Clip = new RectangleGeometry(rect);
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Casting to int truncates fractional device-independent pixels.
            GraphDialogPoint.X = (int)Left;
            GraphDialogPoint.Y = (int)Top;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsClosed = false;
            horizontalAxis = ((GraphPlotterDialogVM)DataContext).horizontalAxis;
            verticalAxis = ((GraphPlotterDialogVM)DataContext).verticalAxis;
            model = ((GraphPlotterDialogVM)DataContext).PlotModel;

            graph.Model = model;
            graph.Controller = ((GraphPlotterDialogVM)DataContext).Controller;
            presentLine = new Grid()
            {
                Height = 10000,
                Width = 1,
                Background = new SolidColorBrush(Color.FromRgb(0, 0, 0))
            };
            canvas.Children.Add(presentLine);
            zeroLine = new Grid()
            {
                Height = 1,
                Width = 10000,
                Background = new SolidColorBrush(Color.FromRgb(0, 0, 0))
            };
            canvas.Children.Add(zeroLine);

            horizontalAxis.TransformChanged += HandleTransformChanged;
            verticalAxis.TransformChanged += HandleTransformChanged;
        }

        /// <summary>
        /// Update size of dialog.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GraphDialogSize.Width = (int)this.Width;
            GraphDialogSize.Height = (int)this.Height;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaching the model and controller releases them from this view, because OxyPlot
            // lets a PlotModel belong to only one view at a time.
            graph.Controller = null;
            graph.Model = null;
            model = null;
            IsClosed = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            ((GraphPlotterDialogVM)DataContext).StopCmd.Execute(null);
            // Clears all series and redraws, so the chart is left empty after the stop command
            // runs.
            model.InvalidatePlot(true);
            model.Series.Clear();
            model.InvalidatePlot(true);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((GraphPlotterDialogVM)DataContext).Close();
        }
        #endregion

        #region Overrides
        protected override void OnClosing(CancelEventArgs e)
        {
            // The base call raises Closing, so Window_Closing, and with it the view model's Close,
            // runs before the owner is cleared and the settings are saved.
            base.OnClosing(e);

            this.Owner = null;
            MainViewModel.instance.SettingsVM.SaveGraphWindowSettings();
        }
        #endregion
        #endregion
    }
}
