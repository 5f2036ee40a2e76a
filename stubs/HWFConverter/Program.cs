// Stand-in for the 3D converter program that HwfConverter starts as a process.
// The web app runs it from the path in HwfConverter.converterPath (a relative path ending in converter/bin/HWFConverter.exe)
// under the app base (AppDomain.CurrentDomain.BaseDirectory, the web root), as:
//     HWFConverter.exe "<model file>" "<output .scs file>"
// It writes the output file (a copy of the model's bytes; this stand-in does no 3D conversion) and exits 0;
// wrong arguments exit 1, a missing or unreadable model 2, an unwritable output 3.
using System;
using System.IO;

namespace HWFConverter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: HWFConverter <model file> <output file>");
                return 1;
            }

            string model = args[0];
            string output = args[1];
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(model);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot read the model: " + e.Message);
                return 2;
            }

            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(output));
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllBytes(output, bytes);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot write the output: " + e.Message);
                return 3;
            }
            return 0;
        }
    }
}
