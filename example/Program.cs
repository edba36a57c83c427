using System;

namespace PdfTofSign
{
    public static class Program
    {
        // Example.exe <inputs> <outputs> <image> <left> <bottom> <right> <top>
        public static void Main(string[] args)
        {
            Console.WriteLine(PDFSigningService.Sign(args[0], args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6])));
        }
    }
}
