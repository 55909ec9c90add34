/*
 * Code-behind for a log window that shows LogEntry items through a filtered default collection
 * view, stays pinned to the bottom while the user is there, and lines its header up with the row
 * columns. The filter and first scroll setup are installed when the ScrollViewer loads. Header
 * widths and SubtractWidth come from the first row grid that loads and are recomputed on
 * ToggleTimeHeaderEvent. Size and position are mirrored into Globals, and closing detaches the
 * owner and saves the log window settings.
 */
using WelreLor;
using SinusManager.Resources;
using SinusManager.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SinusManager.View
{
    public partial class LogDialog : Window
    {
        public bool IsClosed = false;

        public LogDialog()
        {
            InitializeComponent();
            this.Width = Globals.LogDialogSize.Width;
            this.Height = Globals.LogDialogSize.Height;
            if (Globals.LogDialogPoint.X != 0 || Globals.LogDialogPoint.Y != 0)
            {
                this.Left = Globals.LogDialogPoint.X;
                this.Top = Globals.LogDialogPoint.Y;
            }
        }

        /// <summary>
        /// An entry is hidden if it is READWRITE while Globals.HideReadWrite is set, or EXCEPTION
        /// while Globals.ShowExceptions is clear. The flags are read on each call, so a change only
        /// shows after the view is refreshed.
        /// </summary>
        public static bool LogFilter(object item)
        {
            LogEntry logItem = (LogEntry)item;
            if (logItem.LogType == Globals.LogType.READWRITE && Globals.HideReadWrite)
            {
                return false;
            }
            else if (logItem.LogType == Globals.LogType.EXCEPTION && !Globals.ShowExceptions)
            {
                return false;
            }
            return true;
        }

        private ScrollViewer scrollViewer;
        private bool scrollToBottom = true;
        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            scrollViewer = (ScrollViewer)sender;
            // The filter goes on the default view, which every control bound to the same
            // ItemsSource shares.
            var view = (CollectionView)CollectionViewSource.GetDefaultView(logs.ItemsSource);
            view.Filter = LogFilter;
            // The current hide setting is applied at once; the arguments are null because the
            // handler ignores them.
            HideReadWriteChanged(null, null);
        }

        private double scrollPosAll = 0;
        private double scrollPosHide = 0;
        /// <summary>
        /// One scroll offset is kept per filter mode. Before read/write entries are hidden, the
        /// current offset goes to scrollPosAll and scrollPosHide is restored. After they are shown
        /// again, scrollPosAll is restored, with the refresh in between.
        /// </summary>
        private void HideReadWriteChanged(object sender, RoutedEventArgs e)
        {
            if (scrollViewer != null)
            {
                if (Globals.HideReadWrite)
                {
                    scrollPosAll = scrollViewer.VerticalOffset;
                    scrollViewer.ScrollToVerticalOffset(scrollPosHide);
                }
                CollectionViewSource.GetDefaultView(logs.ItemsSource).Refresh();
                if (!Globals.HideReadWrite)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollPosAll);
                    scrollPosHide = scrollViewer.VerticalOffset;
                }
            }
        }

        private void ShowExceptionsChanged(object sender, RoutedEventArgs e)
        {
            CollectionViewSource.GetDefaultView(logs.ItemsSource).Refresh();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Globals.LogDialogSize.Width = (int)this.Width;
            Globals.LogDialogSize.Height = (int)this.Height;
        }

        private void Window_LocationChanged(object sender, System.EventArgs e)
        {
            Globals.LogDialogPoint.X = (int)this.Left;
            Globals.LogDialogPoint.Y = (int)this.Top;
        }

        public void ScrollChanged() {
            if (scrollViewer != null)
            {
                // Anything within one unit of the end counts as the bottom. With ScrollableHeight
                // 500, an offset of 499.2 keeps auto-scroll on and 498 turns it off.
                if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 1)
                {
                    //user manually scrolled to bottom
                    scrollToBottom = true;
                }
                else
                {
                    //user manually scrolled up
                    scrollToBottom = false;
                }
                // The view is moved down only while pinned, so new entries stay visible without
                // dragging back a user who scrolled up.
                if (scrollToBottom)
                {
                    scrollViewer.ScrollToBottom();
                }
            }
        }

        public static readonly DependencyProperty SubtractWidthProperty =
            DependencyProperty.Register("SubtractWidth", typeof(double), typeof(LogDialog), new PropertyMetadata(0.0));

        public double SubtractWidth
        {
            get { return (double)GetValue(SubtractWidthProperty); }
            set { SetValue(SubtractWidthProperty, value); }
        }
        private bool loaded = false;
        private double timeColumnWidth = 0;
        private double typeColumnWidth = 0;
        private double messageColumnWidth = 0;

        private void RowGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs for the first row grid only, so the widths are measured once and the
            // handler is subscribed once rather than once per row.
            if (!loaded)
            {
                scrollViewer.ScrollToBottom();

                // The header grid sits inside HeaderButton's template, so it is found by name and
                // given the first row's actual column widths.
                Grid headerGrid = (Grid)(HeaderButton.Template.FindName("HeaderGrid", HeaderButton));
                timeColumnWidth = ((Grid)sender).ColumnDefinitions[0].ActualWidth;
                typeColumnWidth = ((Grid)sender).ColumnDefinitions[1].ActualWidth;
                messageColumnWidth = ((Grid)sender).ColumnDefinitions[2].ActualWidth;
                headerGrid.ColumnDefinitions[0].Width = new GridLength(timeColumnWidth);
                headerGrid.ColumnDefinitions[1].Width = new GridLength(typeColumnWidth);
                headerGrid.ColumnDefinitions[2].Width = new GridLength(messageColumnWidth);
                loaded = true;

                if (DataContext != null)
                {
                    LogDialogVM viewModel = (LogDialogVM)DataContext;
                    viewModel.ToggleTimeHeaderEvent += ToggleTimeHeader;
                }
                // The 17 is added to the subtracted header widths. With the time column hidden,
                // only column 1 is subtracted; for example, typeColumnWidth = 80 gives 97.
                if (((LogDialogVM)DataContext).HideTime)
                {
                    SubtractWidth = typeColumnWidth + 17;
                }
                else
                {
                    SubtractWidth = timeColumnWidth + typeColumnWidth + 17;
                }
            }
        }

        /// <summary>
        /// The widths used here are the ones captured at the first row load, so later column
        /// resizes leave the result unchanged.
        /// </summary>
        private void ToggleTimeHeader(object sender, System.EventArgs eventArgs)
        {
            if (((LogDialogVM)DataContext).HideTime)
            {
                SubtractWidth = typeColumnWidth + 17;
            }
            else
            {
                SubtractWidth = timeColumnWidth + typeColumnWidth + 17;
            }
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            IsClosed = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsClosed = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            this.Owner = null;
            ViewModel.MainViewModel.instance.SettingsVM.SaveLogWindowSettings();
        }
    }
}
