// Prints the PDF file named by the first argument, to the file named by the second argument
// when there is one, with the settings of App.config.
using PDFFilePrint;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new FilePrint(args[0], args.Length > 1 ? args[1] : null);
        }
    }
}
