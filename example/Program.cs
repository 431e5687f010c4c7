using System;
using System.IO;
using Evrivex;
using utilities;

namespace Example
{
    /// <summary>
    /// Reads an ESP-like folder: its preboot diagnostics log, and a manifest with the MD5 of each file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Example.exe <folder>   (a folder holding EFI\\Torritix\\logs\\diags_current.xml)");
                return 2;
            }
            string root = Path.GetFullPath(args[0]);

            Console.WriteLine("ePSA version: " + DiagsLogReader.ReadESPAversion(root));
            try
            {
                Console.Write(new DiagsLogReader(root).Current);
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine("No current diagnostics log: " + ex.Message);
            }

            ManifestDumper dumper = new ManifestDumper();
            dumper.gen_filenode_by_path(root, root);
            string manifest = Path.Combine(Path.GetTempPath(), "example_manifest.xml");
            dumper.dump(manifest);
            Console.WriteLine(File.ReadAllText(manifest));
            return 0;
        }
    }
}
