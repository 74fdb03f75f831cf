/*
 * xUnit tests that drive FilePrint against a CUPS queue named PDFFilePrint. They check what the
 * prints leave behind: new files in /tmp named by timestamp, the PostScript page count in the
 * output, and the queue's completed jobs counted through lpstat. They also check the configured
 * settings and the exceptions thrown for a bad source, printer, paper or PDF. PrintWithSetting
 * reruns a print in a fresh AppDomain whose config has one value changed, and passes back only the
 * name of any exception's type.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace PDFFilePrint.Tests
{
    // One class, so that no two prints run at once: they would share PDFium and the
    // millisecond file names of DefaultPrintToDirectory.
    public class FilePrintTests
    {
        private const string TwoPages = "TwoPages.pdf";
        /// <summary>
        /// Must equal DefaultPrintToDirectory in the test config, as
        /// ReadsTheSettingsFromTheConfiguration asserts.
        /// </summary>
        private const string PrintToDirectory = "/tmp";

        [Fact]
        public void PrintsAFileToANewFileOrToTheOneNamed()
        {
            var before = Directory.GetFiles(PrintToDirectory, "*.xps");
            new FilePrint(TwoPages, null);
            // Single throws unless exactly one new .xps file appeared, so anything else writing
            // .xps into /tmp during the test breaks it.
            string created = Directory.GetFiles(PrintToDirectory, "*.xps").Except(before).Single();
            // The name is six dash-joined numeric groups (four digits, then five pairs) followed
            // by three millisecond digits.
            Assert.Matches(@"^\d{4}(-\d\d){5}-\d{3}\.xps$", Path.GetFileName(created));
            // Despite the .xps name the content is PostScript, whose page-count comment shows both
            // pages of TwoPages.pdf were printed.
            Assert.Contains("%%Pages: 2", File.ReadAllText(created));

            // A Guid name keeps runs from reusing or overwriting each other's output.
            string named = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps");
            new FilePrint(TwoPages, named);
            Assert.Contains("%%Pages: 2", File.ReadAllText(named));
        }

        [Fact]
        public void PrintsBytesToTheFileNamed()
        {
            string named = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps");
            new FilePrint(File.ReadAllBytes(TwoPages), named);
            Assert.Contains("%%Pages: 2", File.ReadAllText(named));
        }

        [Fact]
        public void PrintsStraightToTheQueueWhenPrintToFileIsFalse()
        {
            // Taken after the queue has drained, so a job still pending from an earlier test
            // cannot land in the count later.
            int completed = CompletedJobs();
            var before = Directory.GetFiles(PrintToDirectory, "*.xps");
            // Null means the print in the other domain threw nothing.
            Assert.Null(PrintWithSetting("PDFFilePrint.PrintToFile", "false"));
            Assert.Equal(completed + 1, CompletedJobs());
            Assert.Equal(before, Directory.GetFiles(PrintToDirectory, "*.xps"));
        }

        [Fact]
        public void ReadsTheSettingsFromTheConfiguration()
        {
            var settings = new FilePrinterSettings();
            Assert.Equal(new object[] { "PDFFilePrint", "A4", true, 1, PrintToDirectory },
                new object[] { settings.PrinterName, settings.PaperName, settings.PrintToFile, settings.Copies, settings.DefaultPrintToDirectory });

            // Only printer and paper come from the arguments; PrintToFile, Copies and the
            // directory still come from the config.
            settings = new FilePrinterSettings("Other", "Letter");
            Assert.Equal(new object[] { "Other", "Letter", true, 1, PrintToDirectory },
                new object[] { settings.PrinterName, settings.PaperName, settings.PrintToFile, settings.Copies, settings.DefaultPrintToDirectory });
        }

        [Fact]
        public void ChecksTheSourceThePrinterThePaperAndThePdf()
        {
            Assert.Throws<SourceFileNotFoundException>(() => new FilePrint("missing.pdf", null));
            // Compared by type name, because only that string comes back across the AppDomain.
            Assert.Equal(typeof(PrinterNameNotFoundException).Name, PrintWithSetting("PDFFilePrint.PrinterName", ""));

            var printerSettings = new PrinterSettings { PrinterName = "PDFFilePrint" };
            var pageSettings = new PageSettings(printerSettings);
            // The parameterless constructor prints nothing, so the paper check can be called on
            // its own.
            var filePrint = new FilePrint();
            Assert.Throws<PaperSizeNotFoundException>(() => filePrint.AbortIfThePrinterDoesNotHaveThisPaperName("NoSuchPaper", pageSettings, printerSettings));
            filePrint.AbortIfThePrinterDoesNotHaveThisPaperName("A4", pageSettings, printerSettings);
            // A matching paper name is written into pageSettings, so the check also selects the
            // paper.
            Assert.Equal("A4", pageSettings.PaperSize.PaperName);

            // Three bytes PDFium cannot load are expected to surface as
            // TryingToPrintFileException.
            Assert.Throws<TryingToPrintFileException>(() => new FilePrint(new byte[] { 1, 2, 3 }, null));
        }

        // Waits until the queue has no job left to print, then counts its completed jobs.
        private static int CompletedJobs()
        {
            // At most 100 polls of 200 ms, about 20 seconds; after that the count is taken even if
            // jobs remain.
            for (int i = 0; i < 100 && Jobs("-o PDFFilePrint") > 0; i++)
                Thread.Sleep(200);
            return Jobs("-W completed -o PDFFilePrint");
        }

        private static int Jobs(string lpstatArguments)
        {
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", lpstatArguments) { RedirectStandardOutput = true, UseShellExecute = false });
            // lpstat starts each job line with the queue name and a dash, so this counts the
            // PDFFilePrint queue's jobs.
            int jobs = lpstat.StandardOutput.ReadToEnd().Split('\n').Count(line => line.StartsWith("PDFFilePrint-"));
            // Output is read to the end before waiting, so a full pipe cannot block lpstat from
            // exiting.
            lpstat.WaitForExit();
            return jobs;
        }

        // ConfigurationManager can't be changed at run time under Mono, so the print runs in a new
        // AppDomain with a copy of this config that has one value changed. Returns the name of the
        // exception's type, or null.
        private static string PrintWithSetting(string key, string value)
        {
            string config = Path.GetTempFileName();
            // The test assembly's own config, found next to it as the assembly path plus
            // ".config".
            var xml = XDocument.Load(typeof(FilePrintTests).Assembly.Location + ".config");
            // Single throws if the key is missing or appears more than once.
            xml.Descendants("add").Single(add => (string)add.Attribute("key") == key).SetAttributeValue("value", value);
            xml.Save(config);
            var domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(PrintInThisDomain);
                // GetData gives null when PrintInThisDomain caught nothing.
                return (string)domain.GetData("exception");
            }
            finally
            {
                // Unloaded in finally, so the domain goes away even if DoCallBack throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Static, so the callback needs no instance to cross into the new domain.
        /// </summary>
        private static void PrintInThisDomain()
        {
            try
            {
                new FilePrint(TwoPages, null);
            }
            catch (Exception exception)
            {
                // Only the type name is stored, since a string crosses domains by value whatever
                // the exception's type.
                AppDomain.CurrentDomain.SetData("exception", exception.GetType().Name);
            }
        }
    }
}
