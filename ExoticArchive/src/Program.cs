using System;
using System.Linq;
using System.Threading;

namespace ExoticArchive
{
    static class Program
    {
        /// <summary>
        /// Console start: lists the archive and, given a folder, extracts all of it or the named
        /// entries there. The done event of an extraction prints "Extract Done" and ends the process.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ExoticArchive <archive> [<folder> [<entry> ...]]");
                return 1;
            }

            Ace ace = new Ace();
            ace.PrintConsole = true;

            // With no entries the extract methods do nothing, so no done event would end the wait.
            if (!ace.OpenArchive(args[0], "") || ace.FileCount == 0)
            {
                Console.WriteLine("Could not open " + args[0] + " or it has no entries");
                return 1;
            }

            if (args.Length == 1)
                return 0;

            if (args.Length == 2)
                ace.ExtractArchive(args[1]);
            else
                ace.ExtractFiles(args[1], args.Skip(2).ToArray());

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
