/*
 * Command-line entry point that accepts only "--apply <transaction path>", returning 2 for other
 * arguments and 1 after printing any exception.
 */
using System;
using System.IO;
namespace SolleRia
{
    public static class UpdaterProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try { if (args.Length != 2 || args[0] != "--apply") return 2; return UpdateInstaller.Run(Path.GetFullPath(args[1])); }
            catch (Exception ex) { Console.Error.WriteLine("Update could not proceed: " + ex.Message); return 1; }
        }
    }
}
