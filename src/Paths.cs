using System;
using System.IO;

namespace Intel.GALDETRO.Common.Paths
{
    /// <summary>
    /// Folders the library works with.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// The folder of the library's DLL, ending with a directory separator.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string directory = Path.GetDirectoryName(new Uri(typeof(Paths).Assembly.CodeBase).LocalPath);
                return directory.EndsWith(Path.DirectorySeparatorChar.ToString()) ? directory : directory + Path.DirectorySeparatorChar;
            }
        }
    }
}
