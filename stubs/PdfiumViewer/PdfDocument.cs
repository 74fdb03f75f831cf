// Stand-in for the PdfiumViewer package, which no registry here serves: only the members that
// PDFFilePrint calls, written from its calls. Pages are rendered by the native PDFium of the
// NuGet package bblanchon.PDFium.Linux, which App.config maps for Mono on x86-64 and Arm.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private const int Dpi = 300;
        private const int FPDFBitmap_BGRA = 4;
        private const int FPDF_ANNOT = 0x01, FPDF_PRINTING = 0x800;

        [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium")] private static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium")] private static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium")] private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium")] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport("pdfium")] private static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport("pdfium")] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        // PDFium reads the pinned bytes for as long as the document is open.
        private GCHandle data;
        private IntPtr document;

        static PdfDocument()
        {
            FPDF_InitLibrary();
        }

        private PdfDocument(byte[] bytes)
        {
            data = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            document = FPDF_LoadMemDocument(data.AddrOfPinnedObject(), bytes.Length, null);
            if (document == IntPtr.Zero)
            {
                data.Free();
                throw new InvalidDataException("PDFium could not load the document.");
            }
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(File.ReadAllBytes(path));
        }

        public static PdfDocument Load(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new PdfDocument(memory.ToArray());
        }

        /// <summary>
        /// Prints every page, one page a sheet, scaled to fill the sheet.
        /// </summary>
        public PrintDocument CreatePrintDocument()
        {
            var printDocument = new PrintDocument();
            int pageIndex = 0;
            // In this stub the page range of PrinterSettings (FromPage and ToPage) is ignored and
            // printing always starts at the first page and runs to the last; PdfiumViewer's own
            // print document starts and stops at that range when one is set.
            printDocument.BeginPrint += (sender, e) => pageIndex = 0;
            printDocument.PrintPage += (sender, e) =>
            {
                using (var bitmap = RenderPage(pageIndex++, e.PageBounds.Width * Dpi / 100, e.PageBounds.Height * Dpi / 100))
                {
                    e.Graphics.DrawImage(bitmap, e.PageBounds);
                }
                e.HasMorePages = pageIndex < FPDF_GetPageCount(document);
            };
            return printDocument;
        }

        private Bitmap RenderPage(int index, int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            IntPtr pdfiumBitmap = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, bits.Scan0, bits.Stride);
            IntPtr page = FPDF_LoadPage(document, index);
            try
            {
                FPDFBitmap_FillRect(pdfiumBitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(pdfiumBitmap, page, 0, 0, width, height, 0, FPDF_ANNOT | FPDF_PRINTING);
            }
            finally
            {
                FPDF_ClosePage(page);
                FPDFBitmap_Destroy(pdfiumBitmap);
                bitmap.UnlockBits(bits);
            }
            return bitmap;
        }

        public void Dispose()
        {
            if (document != IntPtr.Zero)
            {
                FPDF_CloseDocument(document);
                document = IntPtr.Zero;
                data.Free();
            }
        }
    }
}
