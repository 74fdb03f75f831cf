// DLL for directly printing a PDF file with good features.
// VERSION = 1.0.3

using PdfiumViewer;
using System;
using System.Configuration;   // needs to add reference manually in a clean project.
using System.Drawing.Printing;
using System.IO;

namespace PDFFilePrint
{
    /// <summary>
    /// Prints a PDF, given as a file path or a byte array, through PdfiumViewer to an installed
    /// Windows printer whose name, paper, copy count and print-to-file choice come from
    /// FilePrinterSettings. PleasePrint checks that a source file exists (path form only),
    /// SetupPrinter builds PrinterSettings and PageSettings from those settings and validates
    /// printer and paper, and Print loads the PDF and hands it to PrintIt. Validation errors
    /// surface as their own InvalidPrinterException subclasses. Any error while loading or printing
    /// becomes TryingToPrintFileException. The argument constructors print at once; the
    /// parameterless one waits for a PleasePrint call.
    /// </summary>
    public class SourceFileNotFoundException : Exception
    {
        public SourceFileNotFoundException() : base()
        { }
    }

    public class PaperSizeNotFoundException : InvalidPrinterException
    {
        public PaperSizeNotFoundException(PrinterSettings printerSettings) : base(printerSettings)
        { }
    }

    public class PrinterNameNotFoundException : InvalidPrinterException
    {
        public PrinterNameNotFoundException(PrinterSettings printerSettings) : base(printerSettings)
        { }
    }

    public class TryingToPrintFileException : InvalidPrinterException
    {
        public TryingToPrintFileException(PrinterSettings printerSettings) : base(printerSettings)
        { }
    }

    public class FilePrint : IFilePrint
    {
        /// <summary>
        /// Prints during construction, so any validation or printing exception leaves the caller
        /// without an instance.
        /// </summary>
        public FilePrint(string fileFromName, string printToFileName)
        {
            PleasePrint(fileFromName, printToFileName);
        }

        public FilePrint(byte[] byteArray, string printToFileName)
        {
            PleasePrint(byteArray, printToFileName);
        }

        /// <summary>
        /// Does nothing on its own; the caller must then call one of the PleasePrint overloads.
        /// </summary>
        public FilePrint()
        {
        }

        /// <summary>
        /// Any exception from loading or printing, including an unreadable or non-PDF file, is
        /// replaced by TryingToPrintFileException carrying the printer settings, so callers see
        /// only that type from this stage.
        /// </summary>
        private void Print(string fileFromName, PageSettings pageSettings, PrinterSettings printerSettings)
        {
            try
            {
                LoadAndPrint(fileFromName, pageSettings, printerSettings);
            }
            catch
            {
                throw new TryingToPrintFileException(printerSettings);
            }
        }

        private static void LoadAndPrint(string fileFromName, PageSettings pageSettings, PrinterSettings printerSettings)
        {
            using (var document = PdfDocument.Load(fileFromName))
            {
                PrintIt(pageSettings, printerSettings, document);
            }
        }

        private static void PrintIt(PageSettings pageSettings, PrinterSettings printerSettings, PdfDocument document)
        {
            using (var printDocument = document.CreatePrintDocument())
            {
                printDocument.PrinterSettings = printerSettings;
                printDocument.DefaultPageSettings = pageSettings;
                // StandardPrintController prints without the progress dialog that a PrintDocument
                // shows by default, so printing needs no visible window.
                printDocument.PrintController = new StandardPrintController();
                printDocument.Print();
            }
        }

        private void Print(byte[] byteArray, PageSettings pageSettings, PrinterSettings printerSettings)
        {
            try
            {
                // Wraps the array so Pdfium can read the PDF from memory instead of from a path.
                var stream = new MemoryStream(byteArray);
                using (var document = PdfDocument.Load(stream))
                {
                    PrintIt(pageSettings, printerSettings, document);
                }
            }
            catch
            {
                throw new TryingToPrintFileException(printerSettings);
            }
        }

        /// <summary>
        /// The existence check comes first, so a missing source raises SourceFileNotFoundException
        /// before any printer lookup.
        /// </summary>
        public void PleasePrint(string fileFromName, string printToFileName)
        {
            AbortIfSourcePDFFileDoesNotExist(fileFromName);

            PrinterSettings printerSettings;
            PageSettings pageSettings;
            SetupPrinter(printToFileName, out printerSettings, out pageSettings);
            Print(fileFromName, pageSettings, printerSettings);
        }

        /// <summary>
        /// There is no source check here; empty or invalid bytes fail inside Print and surface as
        /// TryingToPrintFileException.
        /// </summary>
        public void PleasePrint(byte[] byteArray, string printToFileName)
        {
            PrinterSettings printerSettings;
            PageSettings pageSettings;
            SetupPrinter(printToFileName, out printerSettings, out pageSettings);
            Print(byteArray, pageSettings, printerSettings);
        }

        private void SetupPrinter(string printToFileName, out PrinterSettings printerSettings, out PageSettings pageSettings)
        {
            // Settings are read from the application's configuration on every print through the
            // parameterless constructor.
            FilePrinterSettings filePrinterSettings = new FilePrinterSettings();
            // A name is generated only when the caller passed null or empty and print-to-file is
            // on; a name supplied by the caller is used as given.
            if (string.IsNullOrEmpty(printToFileName) && filePrinterSettings.PrintToFile)
            {
                printToFileName = CreateFileNameToPrintTo(filePrinterSettings);
            }
            printerSettings = new PrinterSettings()
            {
                PrinterName = filePrinterSettings.PrinterName,
                Copies = (short)filePrinterSettings.Copies,
                PrintToFile = filePrinterSettings.PrintToFile,
            };
            // When PrintToFile is false, printToFileName is ignored and output goes to the printer
            // itself.
            if (filePrinterSettings.PrintToFile)
            {
                printerSettings.PrintFileName = printToFileName;
            }
            // Building PageSettings from printerSettings ties the page to the same printer, so its
            // PaperSizes can be matched below; zero margins are requested on all sides.
            pageSettings = new PageSettings(printerSettings)
            {
                Margins = new Margins(0, 0, 0, 0)
            };

            // The printer is checked before the paper, so an unknown printer is reported as
            // PrinterNameNotFoundException rather than as a paper error.
            AbortIfThereIsNoPrinterInstalledWithThisPrinterName(printerSettings);
            // This call also stores the matched PaperSize into pageSettings, so skipping it would
            // leave the printer's default paper in place.
            AbortIfThePrinterDoesNotHaveThisPaperName(filePrinterSettings.PaperName, pageSettings, printerSettings);
        }

        private string CreateFileNameToPrintTo(FilePrinterSettings filePrinterSettings)
        {
            // Names have one-millisecond resolution, e.g. "2000-01-31-13-05-09-042.xps" inside
            // DefaultPrintToDirectory, so that jobs started within the same second don't share one.
            return Path.Combine(filePrinterSettings.DefaultPrintToDirectory, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".xps");
        }

        public void AbortIfSourcePDFFileDoesNotExist(string fileFromName)
        {
            if (!File.Exists(fileFromName))
                throw new SourceFileNotFoundException();
        }

        /// <summary>
        /// Compares the configured name against each installed printer name with exact,
        /// case-sensitive string equality; a null name never matches.
        /// </summary>
        public void AbortIfThereIsNoPrinterInstalledWithThisPrinterName(PrinterSettings printerSettings)
        {
            bool printerFoundFlag = false;
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer == printerSettings.PrinterName)
                {
                    printerFoundFlag = true;
                    break;
                }
            }
            if (printerFoundFlag == false)
            {
                throw new PrinterNameNotFoundException(printerSettings);
            }
        }

        /// <summary>
        /// Assigns the first PaperSize whose name equals paperName exactly, for example "A4", to
        /// pageSettings; with no match pageSettings is left unchanged and
        /// PaperSizeNotFoundException is thrown.
        /// </summary>
        public void AbortIfThePrinterDoesNotHaveThisPaperName(string paperName, PageSettings pageSettings, PrinterSettings printerSettings)
        {
            bool paperNameFound = false;
            foreach (PaperSize paperSize in printerSettings.PaperSizes)
            {
                if (paperSize.PaperName == paperName)

                {
                    pageSettings.PaperSize = paperSize;
                    paperNameFound = true;
                    break;
                }
            }
            if (paperNameFound == false)
            {
                throw new PaperSizeNotFoundException(printerSettings);
            }
        }
    }

    public class FilePrinterSettings
    {
        public string PrinterName { get; set; } = "Microsoft XPS Document Writer";
        public string PaperName { get; set; } = "A4";
        public bool PrintToFile { get; set; } = true;
        public int Copies { get; set; } = 1;
        public string DefaultPrintToDirectory { get; set; } = "c:\temp";

        public FilePrinterSettings(string printerName, string paperName, bool printToFile, int copies, string defaultPrintToDirectory)
        {
            this.PrinterName = printerName;
            this.PaperName = paperName;
            this.PrintToFile = printToFile;
            this.Copies = copies;
            this.DefaultPrintToDirectory = defaultPrintToDirectory;
        }

        /// <summary>
        /// Configuration is read first and then printer and paper are overwritten by the arguments;
        /// reversing the order would let the configuration values win.
        /// </summary>
        public FilePrinterSettings(string printerName, string paperName)
        {
            FetchPrinterSettingsFromConfigurationFile();
            this.PrinterName = printerName;
            this.PaperName = paperName;
        }

        public FilePrinterSettings()
        {
            FetchPrinterSettingsFromConfigurationFile();
        }

        /// <summary>
        /// AppSettings.Get returns null for a missing key; Convert.ToBoolean(null) gives false and
        /// Convert.ToInt32(null) gives 0, while text such as "yes" or "two" throws FormatException.
        /// A missing printer or paper name later fails the checks in FilePrint.
        /// </summary>
        public void FetchPrinterSettingsFromConfigurationFile()
        {
            PrinterName = ConfigurationManager.AppSettings.Get("PDFFilePrint.PrinterName");
            PaperName = ConfigurationManager.AppSettings.Get("PDFFilePrint.PaperName");
            PrintToFile = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("PDFFilePrint.PrintToFile"));
            Copies = Convert.ToInt32(ConfigurationManager.AppSettings.Get("PDFFilePrint.Copies"));
            DefaultPrintToDirectory = ConfigurationManager.AppSettings.Get("PDFFilePrint.DefaultPrintToDirectory");
        }
    }

    /// <summary>
    /// Exposes the two print entry points and the three checks, so a caller can validate a source,
    /// printer or paper without printing.
    /// </summary>
    public interface IFilePrint
    {
        void AbortIfSourcePDFFileDoesNotExist(string fileFromName);

        void AbortIfThePrinterDoesNotHaveThisPaperName(string paperName, PageSettings pageSettings, PrinterSettings printerSettings);

        void AbortIfThereIsNoPrinterInstalledWithThisPrinterName(PrinterSettings printerSettings);

        void PleasePrint(byte[] byteArray, string printToFileName);

        void PleasePrint(string fileFromName, string printToFileName);
    }
}
