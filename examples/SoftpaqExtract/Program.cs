/*
 * Takes a softpaq path and a target folder, prints the name check and whether extraction
 * succeeded, lists every file then found in that folder with its size, and returns 0 on success, 1
 * on failure and 2 on a wrong argument count.
 */
using System;
using System.IO;
using IXVEVO.Client.Update;

namespace SoftpaqExtract
{
    // Extracts the cabinet inside a softpaq: SoftpaqExtract <spNNNNN.exe> <folder>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SoftpaqExtract <spNNNNN.exe> <folder>");
                return 2;
            }

            var softpaq = new Softpaq(args[0]);
            Console.WriteLine("name valid: {0}", softpaq.IsValidFilename);
            var extracted = softpaq.Extract(args[1]);
            Console.WriteLine("extracted: {0}", extracted);
            if (extracted)
            {
                // Searches subfolders too, and lists any file already in the folder.
                foreach (var file in Directory.GetFiles(args[1], "*", SearchOption.AllDirectories))
                {
                    Console.WriteLine("  {0} ({1} bytes)", file, new FileInfo(file).Length);
                }
            }
            return extracted ? 0 : 1;
        }
    }
}
