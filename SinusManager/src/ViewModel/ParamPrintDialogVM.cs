/*
 * Builds a printable parameter report for one inverter as a WPF FixedDocument and shows it in a
 * print preview window. Open asks whether to include the error log, then Initialize looks up the
 * inverter's info panel and starts GeneratePages on a background task. Each piece of WPF work in
 * that task is sent back to the UI thread through Dispatcher.Invoke. GeneratePages sizes pages to
 * the printer's printable area, writes a header, then turns each parameter frame into a bordered
 * two-column table. AddTable keeps a running height in currentPage and fills a page's first panel,
 * then its second, before NewPage starts another page.
 */
using SinusManager.View;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// Print view model whose FixedDoc, msPrintDialog, PAGEHEIGHT and FileName are inherited from
    /// PrintDialogVM; the finished object becomes the DataContext of the preview window.
    /// </summary>
    public class ParamPrintDialogVM : Dialogs.PrintDialogVM
    {
        public ParamPrintDialogVM() : base()
        {
        }

        /// <summary>
        /// Entry point: asks about the error log, then builds the report for the given inverter's
        /// parameter tab bar.
        /// </summary>
        public static void Open(InverterBaseVM inverter)
        {
            bool includeElog = true;
            // Yes keeps the error log, No drops it, and Cancel returns before any dialog object is
            // created.
            MessageBoxResult mbr = MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgIncludeErrorLog"), (string)Application.Current.FindResource("MsgIncludeErrorLogTitle"), NFOBoxButton.YesNoCancel, false);
            if (mbr == MessageBoxResult.No) includeElog = false;
            else if (mbr == MessageBoxResult.Cancel) return;

            ParamPrintDialogVM printDialog = new ParamPrintDialogVM()
            {
                FileName = inverter.Name
            };
            // The tab bar is looked up by inverter.Inverter, while the file name comes from
            // inverter.Name.
            printDialog.Initialize(ComPortManager.ParamTabBars[inverter.Inverter], includeElog);
        }

        private ParamTabBarVM paramTabBar = null;
        private InverterInfoPanelVM inverterInfoPanel = null;
        private TablePage currentPage;

        /// <summary>
        /// Cleared together with includeElog in Initialize, so declining the error log also drops
        /// the "Hidden" frame.
        /// </summary>
        private bool includeHidden = true;
        private bool includeElog = true;
        /// <summary>
        /// Set from the printer's printable area before the first NewPage call; NewPage sizes every
        /// FixedPage with them.
        /// </summary>
        private double pageWidth = 0;
        private double pageHeight = 0;

        /// <summary>
        /// Must run before GeneratePages, because the header and tables read paramTabBar and
        /// inverterInfoPanel.
        /// </summary>
        public void Initialize(ParamTabBarVM paramTabBar, bool includeElog)
        {
            this.paramTabBar = paramTabBar;

            inverterInfoPanel = ComPortManager.GetInverterInfoPanel(paramTabBar.Inverter);

            // Without an info panel no report is built, and the cursor is left as it was.
            if (inverterInfoPanel == null) return;
            Mouse.OverrideCursor = Cursors.Wait;

            if (!includeElog)
            {
                this.includeElog = false;
                this.includeHidden = false;
            }

            // Page building runs on a thread-pool task, so the UI stays responsive; every control
            // is still created inside Dispatcher.Invoke.
            Task.Factory.StartNew(() => StartAsync());
        }

        private async void StartAsync()
        {
            await GeneratePages();
        }

        /// <summary>
        /// Order matters: the print dialog and document must exist before the page size is read,
        /// the first page must exist before the header is added, and the preview opens only after
        /// every table is placed.
        /// </summary>
        private async Task GeneratePages()
        {
            // WPF objects are created on the UI thread, because they belong to the thread that
            // creates them.
            Application.Current.Dispatcher.Invoke(() =>
            {
                msPrintDialog = new PrintDialog();
                FixedDoc = new FixedDocument();
            });

            pageWidth = msPrintDialog.PrintableAreaWidth;
            pageHeight = msPrintDialog.PrintableAreaHeight;

            await NewPage();

            // Header: logo on the left, then a stack holding the inverter name, default name,
            // firmware lines and two blank lines, with the date in the bottom-right corner.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Grid headerPanel = new Grid();
                StackPanel stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                };
                headerPanel.Children.Add(stackPanel);

                Image image = new Image
                {
                    Width = 50,
                    Height = 50,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Source = (BitmapImage)Application.Current.FindResource("NFOLogo"),
                };
                stackPanel.Children.Add(image);

                StackPanel nameVersionStack = new StackPanel
                {
                    Margin = new Thickness(5, 0, 0, 0),
                };
                stackPanel.Children.Add(nameVersionStack);

                nameVersionStack.Children.Add(new TextBlock()
                {
                    Text = paramTabBar.inverter.Name,
                    FontWeight = FontWeights.Bold, 
                    FontSize = 11, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                nameVersionStack.Children.Add(new TextBlock() 
                { 
                    Text = paramTabBar.inverter.DefaultName, 
                    FontSize = 10, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont") 
                });

                // The COP, DSP and GUI firmware lines are only printed for InverterVM instances;
                // every inverter gets the FW line.
                if (paramTabBar.inverter is InverterVM)
                {
                    nameVersionStack.Children.Add(new TextBlock()
                    {
                        Text = "COP: " + inverterInfoPanel.CoPFW,
                        FontSize = 10, 
                        FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                    });

                    nameVersionStack.Children.Add(new TextBlock()
                    {
                        Text = "DSP: " + inverterInfoPanel.DsPFW,
                        FontSize = 10, 
                        FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                    });

                    nameVersionStack.Children.Add(new TextBlock()
                    {
                        Text = "GUI: " + inverterInfoPanel.GUIFW,
                        FontSize = 10, 
                        FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                    });
                }

                nameVersionStack.Children.Add(new TextBlock()
                {
                    Text = "FW: " + inverterInfoPanel.FW,
                    FontSize = 10, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                nameVersionStack.Children.Add(new TextBlock()
                {
                    Text = " ", 
                    FontSize = 10, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                nameVersionStack.Children.Add(new TextBlock()
                {
                    Text = " ", 
                    FontSize = 10, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                headerPanel.Children.Add(new TextBlock()
                {
                    Text = DateTime.Now.ToShortDateString(),
                    Margin = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Right, 
                    FontSize = 10, 
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                currentPage.firstPanel.Children.Add(headerPanel);

                // Reserves the header's height in the running total, so the first table's fit test
                // in AddTable counts it.
                currentPage.currentHeight += 67.83;
            });

            // Frames are handled one at a time, in the order paramTabBar.ParamFrames enumerates
            // them, and that order becomes the order of tables in the report.
            foreach (KeyValuePair<string, ParamFrameVM> pf in paramTabBar.ParamFrames)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CreateTables(pf.Value);
                });
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                PrintDialogV printDialog = new PrintDialogV();
                // The owner is set only while Show runs and then cleared, so the preview opens
                // over the main window without staying tied to it.
                printDialog.Owner = MainWindow.instance;
                printDialog.DataContext = this;
                printDialog.Show();
                printDialog.Owner = null;
                printDialog.Focus();
                // Restores the normal cursor, which Initialize switched to the wait cursor.
                Mouse.OverrideCursor = null;
            });
        }

        /// <summary>
        /// Appends a blank page to FixedDoc and makes it current, with the running height at 0 and
        /// the first panel active. The work is done synchronously inside Dispatcher.Invoke, so the
        /// returned task is already complete.
        /// </summary>
        private Task NewPage()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ParamPrintPage pages = new ParamPrintPage();
                currentPage = new TablePage()
                {
                    currentHeight = 0, onFirst = true
                };

                FixedPage pageContent = new FixedPage()
                {
                    Width = pageWidth,
                    Height = pageHeight
                };

                // The ParamPrintPage control is stretched to the full FixedPage; its FirstPanel
                // and SecondPanel are the two places tables are stacked.
                UserControl dockPanel = pages;
                dockPanel.Width = pageContent.Width;
                dockPanel.Height = pageContent.Height;
                pageContent.Children.Add(dockPanel);

                currentPage.firstPanel = pages.FirstPanel;
                currentPage.secondPanel = pages.SecondPanel;

                PageContent page = new PageContent();
                ((System.Windows.Markup.IAddChild)page).AddChild(pageContent);

                FixedDoc.Pages.Add(page);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds a frame's table; the "Error" frame can also add a separate "E-logg" table.
        /// </summary>
        private void CreateTables(ParamFrameVM paramFrame)
        {
            // The "Hidden" frame is skipped only when includeHidden was cleared.
            if (paramFrame.Name == "Hidden" && !includeHidden) return;
            AddTable(paramFrame.Name, paramFrame.Nodes);
            // E-logg groups are excluded from the frame's own table by AddCells, so they appear
            // only here, as their own tables, when the error log is included.
            if (paramFrame.Name == "Error" && includeElog)
            {
                foreach (ParamNodeVM pn in paramFrame.Nodes)
                {
                    if (pn is ParamGroupNodeVM && pn.Name == "E-logg")
                    {
                        AddTable("E-logg", (pn as ParamGroupNodeVM).Nodes);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one bordered table from the nodes, estimates its height and places it in the
        /// current panel, the second panel, or the first panel of a new page.
        /// </summary>
        private void AddTable(string name, ObservableCollection<ParamNodeVM> nodes)
        {
            // The black background shows through the gaps left by each cell's margins, which draw
            // the 1-unit grid lines.
            Grid tableGrid = new Grid
            {
                Background = new SolidColorBrush(Colors.Black),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // E-logg tables use a narrow first column and a wide second one for the fixed-width
            // error rows; every other table uses 190 and 140.
            if (name != "E-logg")
            {
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(190) });
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(140) });
            }
            else
            {
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(30) });
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(300) });
            }

            short row = 0;
            AddCells(nodes, tableGrid, ref row);

            // Height estimate: a per-row height of 14.3 times the row count, plus fixed amounts,
            // of which 15 matches the grid's bottom margin; 10 rows give 143 + 15.63 + 15 + 1 =
            // 174.63.
            double tableHeight = 14.3 * row + 15.63 + 15 + 1;

            StackPanel panel = null;

            // A table that doesn't fit moves to the second panel, or to a new page if the second
            // panel is already in use; the moved table is placed whole and its height starts the
            // new total. For example, with a total of 700 and a 200-high table, it moves whenever
            // PAGEHEIGHT is 900 or less.
            if (currentPage.currentHeight + tableHeight >= PAGEHEIGHT)
            {
                if (currentPage.onFirst)
                {
                    currentPage.onFirst = false;
                    currentPage.currentHeight = tableHeight;
                    panel = currentPage.secondPanel;
                }
                else
                {
                    // This runs inside the dispatcher callback from GeneratePages, so NewPage's
                    // Invoke executes immediately and currentPage is already the new page on the
                    // next line.
                    NewPage();
                    currentPage.onFirst = true;
                    currentPage.currentHeight = tableHeight;
                    panel = currentPage.firstPanel;
                }
            }
            else
            {
                currentPage.currentHeight += tableHeight;
                if (currentPage.onFirst) { panel = currentPage.firstPanel; }
                else { panel = currentPage.secondPanel; }
            }

            if (panel != null)
            {
                panel.Children.Add(new TextBlock()
                {
                    Text = name,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(1, 1, 1, 1),
                    FontSize = 11,
                    FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
                });

                panel.Children.Add(tableGrid);
            }
        }

        /// <summary>
        /// Adds one row per text, combo, ASCII or error node and recurses into groups; row is
        /// passed by ref, so nested groups keep numbering in the same grid and row ends up as the
        /// table's row count.
        /// </summary>
        private void AddCells(ObservableCollection<ParamNodeVM> nodes, Grid tableGrid, ref short row, string prefix = "")
        {
            // The limit is local to each call, so the error-node branch is taken for at most 72
            // nodes per call, and each nested group gets its own count.
            int maxErrorCount = 72;

            foreach (ParamNodeVM pn in nodes)
            {
                if (pn is ParamTextNodeVM)
                {
                    tableGrid.RowDefinitions.Add(new RowDefinition());
                    // prefix holds only the immediate parent group's name plus "/", not the full
                    // path of nested groups.
                    tableGrid.Children.Add(NewTableCell(prefix + pn.Name, row, 0));
                    // The unit is passed as a suffix, so NewTableCell prints it in light gray
                    // after the value, two spaces apart.
                    tableGrid.Children.Add(NewTableCell((pn as ParamTextNodeVM).Value, row, 1, "  " + (pn as ParamTextNodeVM).Unit));
                    ++row;
                }
                else if (pn is ParamComboNodeVM)
                {
                    tableGrid.RowDefinitions.Add(new RowDefinition());
                    tableGrid.Children.Add(NewTableCell(prefix + pn.Name, row, 0));
                    tableGrid.Children.Add(NewTableCell((pn as ParamComboNodeVM).SelectedItem.ToString(), row, 1));
                    ++row;
                }
                else if (pn is ParamAsciiNodeVM)
                {
                    tableGrid.RowDefinitions.Add(new RowDefinition());
                    tableGrid.Children.Add(NewTableCell(prefix + pn.Name, row, 0));
                    tableGrid.Children.Add(NewTableCell((pn as ParamAsciiNodeVM).Text, row, 1));
                    ++row;
                }
                else if (pn is ParamErrorNodeVM && maxErrorCount > 0)
                {
                    tableGrid.RowDefinitions.Add(new RowDefinition());
                    tableGrid.Children.Add(NewTableCell(prefix + pn.Name, row, 0));
                    // Each field is padded and then cut to a fixed width (10, 9, 7, 7, 7) after
                    // its unit text is removed, so rows line up in the monospace font: an error
                    // name "OVL" with hours "123 h" begins "OVL       | 123      | ".
                    tableGrid.Children.Add(NewTableCell(
                        (pn as ParamErrorNodeVM).ErrorName.PadRight(10).Substring(0, 10) + "| " +
                        (pn as ParamErrorNodeVM).Hours.Replace(" h", "").PadRight(9).Substring(0, 9) + "| " +
                        (pn as ParamErrorNodeVM).Ampere.Replace(" A", "").PadRight(7).Substring(0, 7) + "| " +
                        (pn as ParamErrorNodeVM).Watt.Replace(" W", "").PadRight(7).Substring(0, 7) + "| " +
                        (pn as ParamErrorNodeVM).Voltage.Replace(" v", "").PadRight(7).Substring(0, 7), 
                        row, 1));
                    ++row;
                    maxErrorCount--;
                }
                else if (pn is ParamGroupNodeVM)
                {
                    // Any E-logg group is skipped here and printed only by CreateTables; other
                    // groups are flattened into this table.
                    if (!(pn is ParamGroupNodeVM) || !(pn.Name == "E-logg"))
                        AddCells((pn as ParamGroupNodeVM).Nodes, tableGrid, ref row, pn.Name + "/");
                }
            }
        }

        /// <summary>
        /// Creates one white cell; the suffix is shown after the text in light gray.
        /// </summary>
        private Grid NewTableCell(string text, short row, short column, string suffix = "")
        {
            // A suffix containing "?Unit" is dropped, so no unit text is printed for that value.
            if (suffix.Contains("?Unit")) suffix = "";

            Grid grid = new Grid
            {
                Background = new SolidColorBrush(Colors.White)
            };
            // Only the first row gets a top margin and only column 0 gets a left margin, while
            // every cell has right and bottom margins, so each border line between neighbouring
            // cells is 1 unit wide.
            if (row == 0 && column == 0) grid.Margin = new Thickness(1, 1, 1, 1);
            else if (row == 0 && column == 1) grid.Margin = new Thickness(0, 1, 1, 1);
            else if (column == 0) grid.Margin = new Thickness(1, 0, 1, 1);
            else if (column == 1) grid.Margin = new Thickness(0, 0, 1, 1);
            Grid.SetColumn(grid, column);
            Grid.SetRow(grid, row);

            TextBlock tb = new TextBlock()
            {
                Text = text,
                Margin = new Thickness(5, 0, 5, 0), 
                FontSize = 10, 
                FontFamily = (FontFamily)Application.Current.FindResource("MonoFont")
            };
            // Setting Text creates the first inline, and this Run is added after it with a
            // different colour.
            tb.Inlines.Add(new System.Windows.Documents.Run(suffix) { Foreground = System.Windows.Media.Brushes.LightGray });
            grid.Children.Add(tb);

            return grid;
        }

        /// <summary>
        /// Layout state for the page being filled. Because it is a struct held in a field, AddTable
        /// changes its members in place, and NewPage replaces the whole value. onFirst selects the
        /// panel that receives tables, and currentHeight is that panel's running height.
        /// </summary>
        private struct TablePage
        {
            public bool onFirst;
            public double currentHeight;
            public StackPanel firstPanel;
            public StackPanel secondPanel;
        }
    }
}
