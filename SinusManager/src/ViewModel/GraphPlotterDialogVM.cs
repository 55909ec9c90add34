/*
 * Backs a live chart window that plots the real values of an inverter's parameter nodes against
 * elapsed seconds using OxyPlot. A static registry keeps one view model per inverter: Open either
 * builds and shows a new window, or reuses the existing view model when its window was closed or
 * only needs focus. StartMonitoring starts a BackgroundWorker. Its loop polls the com port every
 * UpdateInterval milliseconds and reports progress, and the progress handler appends one point per
 * series and pans the time axis. Each plotted line is tied to a ParamNodeVM through paramNodes and
 * to a GraphLineItemVM row, and AddParameter and RemoveParameter keep these, the colour pool and
 * each node's MonitorEnabled flag in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;

using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

using ZenvoRia;
using WelreLor;
using SinusManager.View;
using System.Windows.Media;
using System.Drawing;
using Color = OxyPlot.OxyColor;

namespace SinusManager.ViewModel
{
    public class GraphPlotterDialogVM : ObservableObject
    {
        /// <summary>
        /// One view model per inverter. Nothing here removes an entry, so reopening a window reuses
        /// the same instance with its lines and settings.
        /// </summary>
        private static Dictionary<InverterVM, GraphPlotterDialogVM> graphs = new Dictionary<InverterVM, GraphPlotterDialogVM>();

        /// <summary>
        /// Milliseconds between polls, compared in the worker loop against the time since the
        /// previous poll.
        /// </summary>
        private int updateInterval = 20;
        /// <summary>
        /// Seconds of history kept per line: Update drops older points, and FitToFrame shows this
        /// span of time.
        /// </summary>
        private int savedLength = 5;
        
        private DateTime prevTime;
        
        /// <summary>
        /// X values are elapsed seconds, shown by the TimeSpanAxis as time spans; SetUp replaces
        /// both axes before adding them to PlotModel.
        /// </summary>
        public Axis verticalAxis = new LinearAxis { Position = AxisPosition.Left, Minimum = -1, Maximum = 10 };
        public Axis horizontalAxis = new TimeSpanAxis { Position = AxisPosition.Bottom, Minimum = -10, Maximum = 10 };
        
        /// <summary>
        /// Update looks up every series in PlotModel.Series here to read its value, so each series
        /// added to the model needs an entry.
        /// </summary>
        private Dictionary<LineSeries, ParamNodeVM> paramNodes = new Dictionary<LineSeries, ParamNodeVM>();
        private GraphPlotterDialog dialog;
        private InverterVM inverter;

        private ObservableCollection<GraphLineItemVM> graphLineItems;
        
        private BackgroundWorker backgroundWorker;

        private MonitorNode monitorSettings = new MonitorNode();
        private DateTime startTime;
        private DateTime pauseTime;

        private TimeSpan pauseTimeSpan = new TimeSpan();

        /// <summary>
        /// Makes the progress handler fit the frame once, the first time a report arrives after
        /// 0.33 s of monitoring.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Vertical span of the view, saved to Globals.MonitorZoomY so the next window starts with
        /// it.
        /// </summary>
        private double zoomY = 1;
        private double zoom = 25;

        private bool isPaused = false;
        private bool abort = false;

        /// <summary>
        /// Pool of ten colours, matching the limit of ten lines in AddParameter; AddParameter takes
        /// from the front, and RemoveParameter returns a line's colour to the end.
        /// </summary>
        private List<Color> colors = new List<Color> { 
            Color.FromRgb(255, 000, 000), Color.FromRgb(000, 255, 000), Color.FromRgb(000, 000, 255), 
            Color.FromRgb(000, 255, 255), Color.FromRgb(255, 000, 255), Color.FromRgb(255, 255, 000), 
            Color.FromRgb(255, 155, 155), Color.FromRgb(155, 255, 155), Color.FromRgb(155, 155, 255),
            Color.FromRgb(185, 125, 090),
        };
        
        private Dictionary<LineSeries, Color> usedColors = new Dictionary<LineSeries, Color>();

        /// <summary>
        /// PlotModel must exist before SetUp adds the axes, and inverter must be set before
        /// StartMonitoring reads its graphNodes.
        /// </summary>
        public GraphPlotterDialogVM(InverterVM inverter)
        {
            Zoom = Globals.MonitorZoomX;

            PlotModel = new PlotModel();

            FitToFrameCmd   = new RelayCommand(() => FitToFrame());
            ClearGraphCmd   = new RelayCommand(() => ClearGraph(true));
            PlayPauseCmd    = new RelayCommand(() => PlayPause());
            StopCmd         = new RelayCommand(() => Stop());

            this.inverter = inverter;

            SetUp();
            StartMonitoring();
        }

        /// <summary>
        /// Creates and adds a fresh pair of axes. Zooming on the time axis is disabled because
        /// Update pans and zooms it on every report.
        /// </summary>
        public void SetUp()
        {
            verticalAxis = new LinearAxis   { Position = AxisPosition.Left, Minimum = -1, Maximum = 10 };
            horizontalAxis = new TimeSpanAxis   { Position = AxisPosition.Bottom, Minimum = -10, Maximum = 10 };

            Controller = new PlotController();
            horizontalAxis.IsZoomEnabled = false;
            horizontalAxis.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            verticalAxis.MajorGridlineStyle = OxyPlot.LineStyle.Solid;

            PlotModel.Axes.Add(verticalAxis);
            PlotModel.Axes.Add(horizontalAxis);
            
            OnPropertyChanged("PlotModel");
        }

        /// <summary>
        /// First puts back any existing rows whose series are not in the model, as after a reopen,
        /// and turns their monitoring on again. Then it adds the inverter's graph nodes;
        /// AddParameter ignores nodes already shown.
        /// </summary>
        public void StartMonitoring()
        {
            for (int i = GraphLineItems.Count - 1; i >= 0; i--)
            {
                if (!PlotModel.Series.Contains(GraphLineItems[i].line))
                {
                    PlotModel.Series.Add(GraphLineItems[i].line);
                    ((ParameterNode)paramNodes[GraphLineItems[i].line].NodeM).MonitorEnabled = true;
                }
            }

            if (inverter.graphNodes != null)
            {
                foreach (ParamNodeVM node in inverter.graphNodes)
                {
                    AddParameter(node);
                }
            }

            // Setting UpdateInterval and SavedLength through their properties writes the same
            // values back to Globals.
            Zoom = Globals.MonitorZoomX;
            UpdateInterval = Globals.MonitorRefreshRate;
            SavedLength = Globals.MonitorLength;
            zoomY = Globals.MonitorZoomY;
            verticalAxis.Zoom(zoomY);
            
            // Each call creates a new worker. Its DoWork handler clears Abort, so a stopped graph
            // can be restarted this way.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            backgroundWorker.DoWork += BackgroundWorker_DoMonitoring;
            backgroundWorker.ProgressChanged += BackgroundWorker_Progress;
            backgroundWorker.RunWorkerAsync();

            // startTime is the origin of the X values written by Update.
            prevTime = DateTime.Now;
            startTime = DateTime.Now;
        }

        /// <summary>
        /// Returns null for a null inverter. A first call builds the view model, which starts
        /// monitoring at once, and shows its window.
        /// </summary>
        public static GraphPlotterDialogVM Open(InverterVM inverter)
        {
            if (inverter == null)
                return null;

            if (!graphs.ContainsKey(inverter))
            {
                var dialogVM = new GraphPlotterDialogVM(inverter);

                if (dialogVM.dialog == null)
                {
                    dialogVM.dialog = new GraphPlotterDialog();
                }

                // The main window owns the dialog only while Show runs; the Owner is cleared right
                // after.
                dialogVM.dialog.Owner = MainWindow.instance;
                dialogVM.dialog.DataContext = dialogVM;
                dialogVM.dialog.Show();
                dialogVM.dialog.Owner = null;

                graphs.Add(inverter, dialogVM);
                return dialogVM;
            }
            else
            {
                // A WPF window cannot be shown again after it has been closed, so monitoring
                // restarts and a new GraphPlotterDialog is created and bound to the same view
                // model.
                if (graphs[inverter].dialog.IsClosed)
                {
                    graphs[inverter].StartMonitoring();
                    graphs[inverter].dialog.IsClosed = false;
                    graphs[inverter].dialog.Owner = MainWindow.instance;
                    graphs[inverter].dialog = new GraphPlotterDialog();
                    graphs[inverter].dialog.DataContext = graphs[inverter];
                    graphs[inverter].dialog.Show();
                    graphs[inverter].dialog.Owner = null;
                }
                else
                {
                    // The window is still open, so it only gets focus and monitoring keeps
                    // running.
                    graphs[inverter].dialog.Focus();
                }
                
                return graphs[inverter];
            }
        }
        
        /// <summary>
        /// Does nothing when ten lines are already plotted or when the node is already mapped, so
        /// the colour pool is not empty while this runs.
        /// </summary>
        public void AddParameter(ParamNodeVM node)
        {
            ParameterNode paramNode = (ParameterNode)node.NodeM;

            if (paramNodes.Count < 10)
            {
                if (!paramNodes.ContainsValue(node))
                {
                    // The line takes its title from the parameter name and the first free colour.
                    LineSeries line = new LineSeries
                    {
                        Title = paramNode.Name,
                        Color = colors[0]
                    };

                    usedColors[line] = colors[0];
                    colors.RemoveAt(0);

                    PlotModel.Series.Add(line);
                    paramNodes[line] = node;
                    paramNode.MonitorEnabled = true;
                    GraphLineItems.Add(new GraphLineItemVM(line, this));
                }
            }
        }
        
        /// <summary>
        /// alertComPort is true when the row's own remove button is used, so the inverter also
        /// drops the parameter. Callers driven from the inverter side, Stop and Close pass false.
        /// </summary>
        public void RemoveParameter(GraphLineItemVM graphLine, bool alertComPort)
        {
            GraphLineItems.Remove(graphLine);
            if (alertComPort)
            {
                // Needs the paramNodes entry, so this runs before the entry is removed at the end.
                inverter.RemoveParamFromGraph(paramNodes[graphLine.line]);
            }

            // Returns the line's colour to the pool so the next AddParameter can use it.
            colors.Add(graphLine.line.Color);
            usedColors.Remove(graphLine.line);
            
            PlotModel.Series.Remove(graphLine.line);
            ((ParameterNode)paramNodes[graphLine.line].NodeM).MonitorEnabled = false;
            paramNodes.Remove(graphLine.line);
            
        }

        /// <summary>
        /// Finds the series for the node and then its row by linear search, and removes it without
        /// notifying the inverter. A node that is not plotted is ignored.
        /// </summary>
        public void RemoveParameter(ParamNodeVM paramNode)
        {
            if (paramNodes.ContainsValue(paramNode))
            {
                LineSeries line = null;
                foreach(KeyValuePair<LineSeries, ParamNodeVM> pair in paramNodes)
                {
                    if (pair.Value == paramNode)
                    {
                        line = pair.Key;
                        break;
                    }
                }

                GraphLineItemVM graphLine = null;
                if (line != null)
                {
                    foreach (GraphLineItemVM item in GraphLineItems)
                    {
                        if (item.line == line)
                        {
                            graphLine = item;
                        }
                    }
                }

                if(graphLine != null)
                    RemoveParameter(graphLine, false);
            }
        }
        
        /// <summary>
        /// Runs on each progress report, inside the lock on PlotModel.SyncRoot. It appends the
        /// current value of every series at x = seconds since startTime and trims old points, then
        /// pans the time axis.
        /// </summary>
        private void Update()
        {
            DateTime now = DateTime.Now;

            var step = now.Subtract(prevTime);
            double stepSeconds = step.TotalSeconds;

            var elapsed = now.Subtract(startTime);
            double elapsedSeconds = elapsed.TotalSeconds;
            
            int direction = 1;
            
            for (int i = 0; i < PlotModel.Series.Count; i++)
            {
                LineSeries line = (LineSeries) PlotModel.Series[i];
                
                double x = elapsedSeconds;
                double y = ((ParameterNode)paramNodes[line].NodeM).RealValue;
                
                line.Points.Add(new DataPoint(OxyPlot.Axes.Axis.ToDouble(x), y));

                // startIndex ends as the last point older than x - savedLength. Removing the
                // points before it keeps that one point, so the line still reaches the left edge.
                // For example, with savedLength 5, x 12 and points at 6, 6.5, 7 and 7.5, the older
                // points are 6 and 6.5, so startIndex is 1 and only the point at 6 is removed.
                int startIndex = -1; 
                for (int j = 0; j < line.Points.Count; j++)
                {
                    if (OxyPlot.Axes.Axis.ToDouble(x) - savedLength > line.Points[j].X)
                    {
                        startIndex = j;
                    }
                }

                if (startIndex > 0)
                    line.Points.RemoveRange(0, startIndex);
                
            }
            
            // Pans the time axis by the time since the previous update, so the view moves with the
            // newest points; Zoom is then applied again.
            var offset = horizontalAxis.Transform(-stepSeconds * direction + horizontalAxis.Offset);
            horizontalAxis.Pan(offset);
            horizontalAxis.Zoom(Zoom);
            
            prevTime = now;
        }

        #region Monitoring
        /* Gets called when Background worker completes execution */
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the worker thread. It takes a snapshot of the inverter's name, firmware and
        /// read-only parameters into monitorSettings before it starts polling.
        /// </summary>
        private void BackgroundWorker_DoMonitoring(object sender, DoWorkEventArgs e)
        {
            // Setting Abort also sets IsPaused to true, so IsPaused must be cleared after this or
            // the loop would never poll.
            Abort = false;
            monitorSettings.Name = inverter.Inverter.Name;
            monitorSettings.Fw = inverter.Inverter.Fw;
            UpdateSettings(inverter.Inverter);

            first = true;
            IsPaused = false;
            // This local prevTime times the polls and is separate from the field that Update uses.
            DateTime prevTime = DateTime.Now;
            // Without a com port the worker returns at once and nothing is plotted.
            if (inverter.torlerioComPort != null)
            {
                string text = (string)Application.Current.FindResource("LogMonitorStart");

                inverter.torlerioComPort.Log(text, inverter.torlerioComPort.Inverterinfo, Globals.LogType.READWRITE);

                while (!Abort)
                {
                    if (!IsPaused)
                    {
                        if ((DateTime.Now - prevTime).TotalMilliseconds >= UpdateInterval)
                        {
                            prevTime = DateTime.Now;

                            // The timeout passed is one millisecond less than the poll interval.
                            inverter.torlerioComPort.Monitoring(monitorSettings, UpdateInterval - 1, false);

                            // Progress is handled by BackgroundWorker_Progress, which updates the
                            // plot.
                            backgroundWorker.ReportProgress(0);
                            // A com error ends the loop, and Abort also leaves the graph paused,
                            // so PlayPause can restart it.
                            if (inverter.torlerioComPort.Status == ComStatus.ERROR)
                            {
                                Abort = true;
                            }
                            System.Threading.Thread.Sleep(1);
                        }

                    }
                }

                text = (string)Application.Current.FindResource("LogMonitorEnd");

                inverter.torlerioComPort.Log(text, inverter.torlerioComPort.Inverterinfo, Globals.LogType.READWRITE);
            }
        }

        /// <summary>
        /// Appends the new points under the plot's SyncRoot lock so rendering does not read the
        /// series while they change, then requests a redraw outside the lock.
        /// </summary>
        private void BackgroundWorker_Progress(object sender, ProgressChangedEventArgs e)
        {
            lock (PlotModel.SyncRoot)
            {
                // The 0.33 s delay lets some points arrive before the first fit, so the axes are
                // not fitted to an empty plot.
                if (first && DateTime.Now - startTime > TimeSpan.FromSeconds(.33))
                {
                    first = false;
                    FitToFrame();
                    Zoom = Globals.MonitorZoomX;
                    zoomY = Globals.MonitorZoomY;
                    horizontalAxis.Zoom(Zoom);
                    verticalAxis.Zoom(zoomY);
                    verticalAxis.Reset();
                    horizontalAxis.Reset();
                }

                Update();
            }
            PlotModel.InvalidatePlot(true);

            // Saves any change to the vertical span, such as one made by the user zooming, to
            // Globals.
            double ySpan = verticalAxis.ActualMaximum - verticalAxis.ActualMinimum;
            if (ySpan != zoomY)
            {
                zoomY = ySpan;
                Globals.MonitorZoomY = ySpan;
            }
        }

        /// <summary>
        /// Rebuilds the list of polled parameters: only read-only, valid parameters with an empty
        /// nextID are kept.
        /// </summary>
        public void UpdateSettings(TORLERIOSinus n)
        {
            BasicInverterInfo.CopySettings(n.Inverterinfo, monitorSettings);
            monitorSettings.Parameters.Clear();
            foreach (ParameterNode node in n.GetAllParameters<ParameterNode>())
            {
                if (node.ReadOnly && node.Valid)
                {
                    if (!string.IsNullOrEmpty(node.nextID))
                    {
                        continue;
                    }
                    monitorSettings.Parameters.Add(node);
                }
            }
        }

        #endregion

        #region Graph interface commands


        #region ClearGraph

        public RelayCommand ClearGraphCmd { get; private set; }

        /// <summary>
        /// Goes backwards because RemoveParameter removes each row from GraphLineItems while the
        /// loop runs.
        /// </summary>
        private void ClearGraph(bool alert)
        {
            for (int i = GraphLineItems.Count - 1; i >= 0; i--)
            {
                RemoveParameter(GraphLineItems[i], alert);
            }

            GraphLineItems.Clear();
        }

        #endregion

        #region FitToFrame

        public RelayCommand FitToFrameCmd { get; private set; }

        /// <summary>
        /// Fits the vertical axis to the data with 5 % padding on each side. For example, data from
        /// 2 to 12 gives a range of 10 and padding of 0.5, so the axis shows 1.5 to 12.5. When the
        /// data is flat or missing, a range of 200 is used, giving ±10 around the value.
        /// </summary>
        private void FitToFrame()
        {
            double min = verticalAxis.DataMinimum;
            double max = verticalAxis.DataMaximum;
            // Without data points both are NaN; the range then centres on 0.
            if (double.IsNaN(min))
                min = max = 0;
            double range = max - min;
            if (range <= 0)
                range = 200;
            double scale = range * 0.05;
            min -= scale;
            max += scale;
            verticalAxis.Minimum = min;
            verticalAxis.Maximum = max;

            // Shows the last savedLength seconds plus one second ahead of the newest point.
            horizontalAxis.Minimum = horizontalAxis.DataMaximum - savedLength;
            horizontalAxis.Maximum = horizontalAxis.DataMaximum + 1;

            verticalAxis.Reset();
            horizontalAxis.Reset();
            PlotModel.InvalidatePlot(true);

            // Keeps the fitted horizontal scale, so later calls to Update zoom to it.
            Zoom = horizontalAxis.Scale;
        }
        #endregion

        #region Pause/Play

        public RelayCommand PlayPauseCmd { get; private set; }

        /// <summary>
        /// Toggles pause. Pausing while running records when it began. Resuming while running adds
        /// the paused time to pauseTimeSpan and resets prevTime. Because Abort forces IsPaused to
        /// true, the first press after a stop clears the pause and starts a new worker.
        /// </summary>
        private void PlayPause()
        {
            IsPaused = !IsPaused;

            if (IsPaused && !Abort)
            {
                pauseTime = DateTime.Now;
            }
            else if (!IsPaused && !Abort)
            {
                prevTime = DateTime.Now;
                pauseTimeSpan += DateTime.Now - pauseTime;
            }
            else if (!IsPaused && Abort)
            {
                pauseTimeSpan = new TimeSpan();
                StartMonitoring();
            }
        }

        #endregion

        #region Stop

        public RelayCommand StopCmd { get; private set; }

        /// <summary>
        /// Saves both zoom values, ends the worker loop, and rebuilds the lines from
        /// inverter.graphNodes without notifying the inverter, so the same parameters come back
        /// with no points.
        /// </summary>
        private void Stop()
        {
            Globals.MonitorZoomX = Zoom;
            Globals.MonitorZoomY = zoomY;
            Abort = true;
            ClearGraph(false);

            // Add the same parameters back.
            foreach (ParamNodeVM node in inverter.graphNodes)
            {
                AddParameter(node);
            }
        }

        #endregion

        #endregion
        
        

        /// <summary>
        /// Ends polling, turns monitoring off for every mapped parameter, and removes all lines
        /// without notifying the inverter, then saves the horizontal zoom.
        /// </summary>
        public void Close()
        {
            Abort = true;
            foreach(KeyValuePair<LineSeries, ParamNodeVM> pair in paramNodes)
            {
                ((ParameterNode)pair.Value.NodeM).MonitorEnabled = false;
            }

            ClearGraph(false);
            Globals.MonitorZoomX = Zoom;

        }

        /// <summary>
        /// Only ends the worker loop; the lines and their points stay.
        /// </summary>
        public void StopPause()
        {
            Abort = true;
        }

        /// <summary>
        /// Has no effect for an inverter that has no graph view model.
        /// </summary>
        public static void Stop(InverterVM inverter)
        {
            if (graphs.ContainsKey(inverter))
            {
                graphs[inverter].StopPause();
            }
        }

        #region Properties

        /// <summary>
        /// Writes through to Globals so later windows start with the same interval.
        /// </summary>
        public int UpdateInterval
        {
            get
            {
                return updateInterval;
            }
            set
            {
                updateInterval = value;
                Globals.MonitorRefreshRate = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public double Zoom
        {
            get
            {
                return zoom;
            }
            set
            {
                zoom = value;
                OnPropertyChanged("Zoom");
            }
        }

        public PlotModel PlotModel { get; private set; }
        public IPlotController Controller { get; private set; }

        public int SavedLength
        {
            get
            {
                return savedLength;
            }
            set
            {
                savedLength = value;
                Globals.MonitorLength = value;
                OnPropertyChanged("SavedLength");
            }
        }

        /// <summary>
        /// Created on first read, so callers never see null.
        /// </summary>
        public ObservableCollection<GraphLineItemVM> GraphLineItems
        {
            get
            {
                if (graphLineItems == null)
                    graphLineItems = new ObservableCollection<GraphLineItemVM>();
                return graphLineItems;
            }
            set
            {
                graphLineItems = value;
                OnPropertyChanged("GraphLineItems");
            }
        }

        public bool IsPaused
        {
            get
            {
                return isPaused;
            }
            set
            {
                isPaused = value;
                OnPropertyChanged("IsPaused");
            }
        }
        
        /// <summary>
        /// Setting either value forces a pause, so the worker loop does no polling until IsPaused
        /// is cleared again.
        /// </summary>
        private bool Abort 
        {
            get
            {
                return abort;
            }
            set
            {
                abort = value;
                IsPaused = true;
            }
        }

        /// <summary>
        /// Changing this moves the origin of the X values that Update writes next.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                startTime = value;
            }
        }
        
        #endregion

    }

    /// <summary>
    /// One row in the window's list of lines: it shows the line's title and colour and can hide the
    /// line or remove it through the owning view model.
    /// </summary>
    public class GraphLineItemVM : ObservableObject
    {
        private GraphPlotterDialogVM dialog;
        public LineSeries line;

        private bool isHidden = false;

        /// <summary>
        /// The two-argument constructor chains here so that both commands always exist.
        /// </summary>
        public GraphLineItemVM()
        {
            RemoveCmd = new RelayCommand(() => Remove());
            ToggleVisibilityCmd = new RelayCommand(() => ToggleVisibility());
        }

        public GraphLineItemVM(LineSeries line, GraphPlotterDialogVM dialog) : this()
        {
            this.dialog = dialog;
            this.line = line;
        }
        
        public string Name
        {
            get
            {
                return line.Title;
            }
        }

        /// <summary>
        /// Builds a new WPF brush from the line's OxyPlot colour each time it is read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush Color
        {
            get
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(line.Color.R, line.Color.G, line.Color.B));
            }
        }

        public bool IsHidden
        {
            get
            {
                return isHidden;
            }
            set
            {
                isHidden = value;
                // Hiding only sets the series invisible; Update still adds points to it.
                line.IsVisible = !isHidden;
                OnPropertyChanged("IsHidden");
            }
        }
       
        public RelayCommand RemoveCmd { get; private set; }
        private void Remove()
        {
            dialog.RemoveParameter(this, true);
        }
        
        public RelayCommand ToggleVisibilityCmd { get; private set; }
        private void ToggleVisibility()
        {
           IsHidden = !IsHidden;
        }

    }
    

    /// <summary>
    /// Adds no behaviour to PlotController.
    /// </summary>
    public class CustomPlotController : PlotController
    {
        public CustomPlotController()
        {
        }
    }
}
