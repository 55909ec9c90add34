// Stand-in for Spire.Pdf (not served here), only the XPS-to-PDF call of the print dialog:
// LoadFromFile(xps, FileFormat.XPS) renders each page of the XPS document to an image and
// SaveToFile(pdf, FileFormat.PDF) writes a PDF with one such image per page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;

namespace Spire.Pdf
{
    public enum FileFormat { PDF, XPS }

    public class PdfDocument
    {
        private const double Dpi = 150;
        private readonly List<(byte[] Jpeg, int Width, int Height, Size Size)> pages = new List<(byte[], int, int, Size)>();

        /// <summary>
        /// fileFormat is not read: the file is always opened as XPS, while Spire.Pdf loads the
        /// format it is given.
        /// </summary>
        public void LoadFromFile(string filename, FileFormat fileFormat)
        {
            using (XpsDocument xps = new XpsDocument(filename, FileAccess.Read))
            {
                DocumentPaginator paginator = xps.GetFixedDocumentSequence().DocumentPaginator;
                for (int i = 0; i < paginator.PageCount; i++)
                {
                    DocumentPage page = paginator.GetPage(i);
                    Rect area = new Rect(page.Size);
                    DrawingVisual white = new DrawingVisual();
                    using (DrawingContext dc = white.RenderOpen())
                    {
                        dc.DrawRectangle(Brushes.White, null, area);
                        dc.DrawRectangle(new VisualBrush(page.Visual) { Viewbox = area, ViewboxUnits = BrushMappingMode.Absolute }, null, area);
                    }
                    int width = (int)Math.Ceiling(area.Width * Dpi / 96), height = (int)Math.Ceiling(area.Height * Dpi / 96);
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, Dpi, Dpi, PixelFormats.Pbgra32);
                    bitmap.Render(white);
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                    encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
                    using (MemoryStream jpeg = new MemoryStream())
                    {
                        encoder.Save(jpeg);
                        pages.Add((jpeg.ToArray(), width, height, page.Size));
                    }
                }
            }
        }

        /// <summary>
        /// fileFormat is not read here either: this stub always writes a PDF of one JPEG image per
        /// loaded page, while Spire.Pdf saves in the format it is given.
        /// </summary>
        public void SaveToFile(string filename, FileFormat fileFormat)
        {
            using (FileStream pdf = new FileStream(filename, FileMode.Create))
            {
                List<long> offsets = new List<long>();
                void Write(string text) { byte[] b = Encoding.ASCII.GetBytes(text); pdf.Write(b, 0, b.Length); }
                void Object(string dictionary, byte[] stream = null)
                {
                    offsets.Add(pdf.Position);
                    Write(offsets.Count + " 0 obj\n" + dictionary + "\n");
                    if (stream != null) { Write("stream\n"); pdf.Write(stream, 0, stream.Length); Write("\nendstream\n"); }
                    Write("endobj\n");
                }
                Write("%PDF-1.4\n");
                string kids = "";
                for (int i = 0; i < pages.Count; i++) kids += (3 + 3 * i) + " 0 R ";
                Object("<< /Type /Catalog /Pages 2 0 R >>");
                Object("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>");
                for (int i = 0; i < pages.Count; i++)
                {
                    // Page sizes are in 1/96 inch, PDF points are 1/72 inch.
                    string w = (pages[i].Size.Width * 72 / 96).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    string h = (pages[i].Size.Height * 72 / 96).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    byte[] content = Encoding.ASCII.GetBytes("q " + w + " 0 0 " + h + " 0 0 cm /Im0 Do Q");
                    Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Resources << /XObject << /Im0 " + (4 + 3 * i) + " 0 R >> >> /Contents " + (5 + 3 * i) + " 0 R >>");
                    Object("<< /Type /XObject /Subtype /Image /Width " + pages[i].Width + " /Height " + pages[i].Height
                        + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + pages[i].Jpeg.Length + " >>", pages[i].Jpeg);
                    Object("<< /Length " + content.Length + " >>", content);
                }
                long xref = pdf.Position;
                Write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) Write(offset.ToString("0000000000") + " 00000 n \n");
                Write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }
        }
    }
}
