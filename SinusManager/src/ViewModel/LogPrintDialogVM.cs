/*
 * Builds a printable log for one port. It asks for a page count, fills fixed pages on a background
 * task with the newest entries that pass the log filter, and then shows the print preview window.
 * The PrintDialog, the document, the pages and the preview window are created inside
 * Dispatcher.Invoke, while the paging loop runs off the UI thread. Pages are laid out by an
 * estimated line count per entry, not by measured text. currentPage links NewPage to the loop that
 * fills it.
 */
using WelreLor;
using ZalroRio;
using SinusManager.View;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace SinusManager.ViewModel
{
    public class LogPrintDialogVM : Dialogs.PrintDialogVM
    {
        private LogDialogVM logDialog;
        /// <summary>
        /// Page capacity in estimated lines; an entry that would bring a page to this count moves
        /// to the next page.
        /// </summary>
        private const int LINESPERPAGE = 65;
        /// <summary>
        /// Characters per printed line assumed by GetLineCount.
        /// </summary>
        private const int CHARSPERLINE = 98;
        private LogPrintPage currentPage = null;
        private int lineAmount = 0;
        private int pageAmount = 0;
        private List<LogEntry> logs = new List<LogEntry>();
        private double pageWidth = 0.0;
        private double pageHeight = 0.0;


        public LogPrintDialogVM() { }

        /// <summary>
        /// Asks for 1 to 99 pages, preset from Globals.LogPrintAmount; any answer but Yes cancels.
        /// The dialog's FileName is the port name.
        /// </summary>
        public static void Open(LogDialogVM logDialog)
        {
            NumberBoxNFO.NumberBoxResult nBoxResult = NumberBoxNFO.Show((string)Application.Current.FindResource("MsgPrintLogText"),
                                                                        (string)Application.Current.FindResource("MsgPrintLogTitle"), 1, 99, Globals.LogPrintAmount);
            if (nBoxResult.Result == MessageBoxResult.Yes)
            {
                LogPrintDialogVM newDialog = new LogPrintDialogVM() { FileName = logDialog.ComPort.Name };
                newDialog.Initialize(logDialog, nBoxResult.Value);
            }
        }

        /// <summary>
        /// Shows the wait cursor and starts page generation on a pool task; the code that shows the
        /// preview clears the cursor again.
        /// </summary>
        public void Initialize(LogDialogVM logDialog, int pageAmount)
        {
            this.logDialog = logDialog;
            this.pageAmount = pageAmount;
            lineAmount = pageAmount * LINESPERPAGE;
            Mouse.OverrideCursor = Cursors.Wait;
            Task.Factory.StartNew(() => StartAsync());//needed to not freeze the gui
        }

        /// <summary>
        /// Declared async void, so an exception from GeneratePages is not passed back to any
        /// caller.
        /// </summary>
        private async void StartAsync()
        {
            await GeneratePages();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = null;
            }));
        }
        private async Task GeneratePages()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                msPrintDialog = new PrintDialog();
                FixedDoc = new FixedDocument();
            }));
            // Read after the dispatcher call has returned, so the dialog already exists.
            pageWidth = msPrintDialog.PrintableAreaWidth;
            pageHeight = msPrintDialog.PrintableAreaHeight;
            int pageCount = 0;

            // Entries are walked from the newest, at the end of LogEntries, toward the oldest, and
            // each page resumes at loopStart. With no entries, loopStart is -1, the inner loop
            // never runs, and pageAmount empty pages are made.
            int loopStart = logDialog.LogEntries.Count - 1;
            do
            {
                await NewPage(pageCount + 1);
                List<LogEntry> entries = new List<LogEntry>();
                for (int lineCnt = 0, i = loopStart; i >= 0; i--)
                {
                    if (View.LogDialog.LogFilter(logDialog.LogEntries[i]))
                    {

                        // Example: a page at 60 lines that meets a 5-line entry would reach 65, so
                        // the entry moves on, and a normal page holds at most 64 lines.
                        int entryLines = GetLineCount(logDialog.LogEntries[i]);
                        // An entry that does not fit starts the next page, which resumes at this
                        // same index. An entry taller than a page goes on an empty page of its
                        // own.
                        if (lineCnt > 0 && (lineCnt + entryLines) >= LINESPERPAGE)
                        {
                            loopStart = i;
                            i = 0;
                            break;
                        }
                        else
                        {
                            lineCnt += entryLines;
                            entries.Add(logDialog.LogEntries[i]);
                        }
                    }
                    if (i == 0)
                    {
                        // Placing or skipping the oldest entry forces the loop below to end after
                        // this page, however many pages were requested.
                        pageCount = 10000;
                    }
                }
                // The page's entries, newest first, are set on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    currentPage.LogEntries = entries;
                }));
            }
            while (++pageCount < pageAmount);
            // Owner is set only for Show and cleared right after, so the preview stays open
            // without an owner.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                PrintDialogV printDialog = new PrintDialogV();
                printDialog.Owner = MainWindow.instance;
                printDialog.DataContext = this;
                printDialog.Show();
                printDialog.Owner = null;
                printDialog.Focus();
                Mouse.OverrideCursor = null;
            }));
        }
        /// <summary>
        /// Adds one FixedPage, sized to the printable area, holding a new LogPrintPage that becomes
        /// currentPage. The title lists the port's settings through GetComPortData, so a port
        /// without stored settings shows the defaults. It runs synchronously and returns a
        /// completed task.
        /// </summary>
        private Task NewPage(int pageIndex)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                FixedPage fixedPage = new FixedPage()
                {
                    Width = pageWidth,
                    Height = pageHeight,
                };
                currentPage = new LogPrintPage();
                ComPortData comPort = Model.DataManager.GetComPortData(logDialog.ComPort.Port);
                IInverterInfo info = logDialog.ComPort.torlerioComPort.Inverterinfo;
                currentPage.PageIndex = pageIndex;
                currentPage.PageTitle = "Log for " + logDialog.ComPort.Name + " | " + comPort.ComSettings.ComBaudRates.Selection.ToString() + " baud "
                                                                                    + comPort.ComSettings.ComDataBits.Selection.ToString() + "d "
                                                                                    + comPort.ComSettings.Paritys.Selection.ToString() + " "
                                                                                    + comPort.ComSettings.StopBits.Selection.ToString() + " stop "
                                                                                    + comPort.ComSettings.Protocols.Selection.ToString();
                currentPage.DateTime = DateTime.Now;
                currentPage.Width = fixedPage.Width;
                currentPage.Height = fixedPage.Height;
                currentPage.HorizontalAlignment = HorizontalAlignment.Center;
                fixedPage.Children.Add(currentPage);
                PageContent pageContent = new PageContent();
                ((IAddChild)pageContent).AddChild(fixedPage);
                FixedDoc.Pages.Add(pageContent);
            }));
            return Task.CompletedTask;
        }


        /// <summary>
        /// Estimates lines as length / 98 + 1: 0 to 97 characters give 1 line, 98 give 2, and 250
        /// give 3.
        /// </summary>
        private int GetLineCount(LogEntry logEntry)
        {
            return (logEntry.Message.Length / CHARSPERLINE) + 1;
        }

    }
}
