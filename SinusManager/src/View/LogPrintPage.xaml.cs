/*
 * Holds the data for one printed log page as four dependency properties that its markup binds to.
 * The entry list, the page index, the title and the print time are plain values set from outside.
 * The code here does not split the log into pages or number them.
 */
using SinusManager.ViewModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// One printed page of a port's log: a title, the page number, the print time and the entries.
    /// </summary>
    public partial class LogPrintPage : UserControl
    {
        /// <summary>
        /// The default is null, not an empty list, so the bound entry list shows nothing until a
        /// list is assigned. The same list object is shared with whoever set it.
        /// </summary>
        public static readonly DependencyProperty LogEntriesProperty =
            DependencyProperty.Register("LogEntries", typeof(List<LogEntry>), typeof(LogPrintPage), new PropertyMetadata(null));
        /// <summary>
        /// Defaults to 0; whether the printed number starts at 0 or 1 depends on what the caller
        /// stores.
        /// </summary>
        public static readonly DependencyProperty PageIndexProperty =
            DependencyProperty.Register("PageIndex", typeof(int), typeof(LogPrintPage), new PropertyMetadata(0));
        public static readonly DependencyProperty PageTitleProperty =
            DependencyProperty.Register("PageTitle", typeof(string), typeof(LogPrintPage), new PropertyMetadata(""));
        /// <summary>
        /// DateTime.MinValue marks a page whose print time was never set.
        /// </summary>
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.Register("DateTime", typeof(System.DateTime), typeof(LogPrintPage), new PropertyMetadata(System.DateTime.MinValue));

        public List<LogEntry> LogEntries
        {
            get { return (List<LogEntry>)GetValue(LogEntriesProperty); }
            set { SetValue(LogEntriesProperty, value); }
        }
        public int PageIndex
        {
            get { return (int)GetValue(PageIndexProperty); }
            set { SetValue(PageIndexProperty, value); }
        }
        public string PageTitle
        {
            get { return (string)GetValue(PageTitleProperty); }
            set { SetValue(PageTitleProperty, value); }
        }
        public System.DateTime DateTime
        {
            get { return (System.DateTime)GetValue(DateTimeProperty); }
            set { SetValue(DateTimeProperty, value); }
        }

        public LogPrintPage()
        {
            InitializeComponent();
        }
    }
}
