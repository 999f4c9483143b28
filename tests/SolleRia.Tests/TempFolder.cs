using System;
using System.IO;

namespace SolleRia.Tests
{
    static class TempFolder
    {
        /// <summary>Creates a new empty folder under the temp path, named by the prefix and a fresh guid.</summary>
        public static string Create(string prefix)
        {
            string dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
