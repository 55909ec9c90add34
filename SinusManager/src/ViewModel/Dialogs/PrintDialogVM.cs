/*
 * A view model that saves a FixedDocument, set through FixedDoc, as XPS or PDF through two
 * commands that both call SaveDocument. SaveDocument asks for a path and writes the document as an
 * XPS package. For PDF it first writes that package to a temporary file and then converts the file
 * with Spire.Pdf. The folder of the last successful save is kept in application settings and
 * offered as the starting folder next time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Spire.Pdf;
using SinusManager.Properties;
using SinusManager.View;

namespace SinusManager.ViewModel.Dialogs
{
    public class PrintDialogVM : ObservableObject
    {
        protected System.Windows.Controls.PrintDialog msPrintDialog;
        protected const int PAGEHEIGHT = 1026;
        protected const int PAGEWIDTH = 816;
        private FixedDocument fixedDoc = null;
        /// <summary>
        /// Suggested name in the save dialog; it stays N/A unless a caller sets it.
        /// </summary>
        public string FileName { get; set; } = "N/A";

        public PrintDialogVM()
        {
            SavePDFCmd = new RelayCommand(() => SavePDF());
            SaveXPSCmd = new RelayCommand(() => SaveXPS());
        }

        public RelayCommand SaveXPSCmd { get; private set; }
        private void SaveXPS()
        {
            SaveDocument(false);
        }

        public RelayCommand SavePDFCmd { get; private set; }
        private void SavePDF()
        {
            SaveDocument(true);
        }

        private void SaveDocument(bool exportPDF)
        {
            // Create a SaveFileDialog to request a path and file name to save to.
            SaveFileDialog saveFileDialog = new SaveFileDialog();

            // Set a filter and default extension for the file name.
            if (exportPDF)
                saveFileDialog.Filter = "PDF Documents (*.pdf)|*.pdf";
            else
                saveFileDialog.Filter = "XPS Documents (.xps)|*.xps";
            
            saveFileDialog.FileName = FileName;

            // Starts in the user's documents folder, replaced by the stored folder only when one
            // is set and still exists.
            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrEmpty(Settings.Default.pdfFilePath))
            {
                if (Directory.Exists(Settings.Default.pdfFilePath))
                {
                    saveFileDialog.InitialDirectory = Settings.Default.pdfFilePath;
                }
            }

            // Display the dialog and process the result.
            if (saveFileDialog.ShowDialog() == true) // True = Sparat, False=Avbruten
            {
                // Save your document
                try
                {
                    // For PDF the XPS goes to a relative file named temp in the current working
                    // directory and is converted from there; for XPS the chosen path is written
                    // directly.
                    string filename = "temp";
                    if (!exportPDF)
                        filename = saveFileDialog.FileName;

                    XpsDocument xpsDocument = new XpsDocument(filename, FileAccess.Write, CompressionOption.Maximum);
                    try
                    {
                        XpsDocumentWriter xpsWriter = XpsDocument.CreateXpsDocumentWriter(xpsDocument);
                        xpsWriter.Write(fixedDoc);
                    }
                    finally
                    {
                        // The package must be closed before the converter reads the file, so that
                        // the written pages are flushed and the file is released, also when
                        // writing fails.
                        xpsDocument.Close();
                    }

                    if (exportPDF)
                    {
                        PdfDocument doc = new PdfDocument();
                        // Reads the temporary XPS back and writes the PDF to the path the user
                        // chose.
                        doc.LoadFromFile(filename, Spire.Pdf.FileFormat.XPS);
                        doc.SaveToFile(saveFileDialog.FileName, Spire.Pdf.FileFormat.PDF);
                    }
                    // Reached only when writing and converting succeeded, so a failed save keeps
                    // the previous folder.
                    Settings.Default.pdfFilePath = Path.GetDirectoryName(saveFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    MainWindow win = MainWindow.instance;
                    // Write or conversion errors appear in a message box over the main window,
                    // with the localized text, the message and the full exception.
                    MessageBoxTORLERIO.Show(win, Application.Current.FindResource("MsgFileError")?.ToString() + " \r\n" + ex.Message + " || " + ex, (string)Application.Current.FindResource("MsgError"), NFOBoxButton.OK, true);
                }
            }
        }

        /// <summary>
        /// Raises a change notification so bound views pick up the new document.
        /// </summary>
        public FixedDocument FixedDoc { get => fixedDoc; set { fixedDoc = value; OnPropertyChanged("FixedDoc"); } }

    }


}
