/*
 * Creates a directory only when it is not already present.
 */
using System.IO;

namespace Core.Ext
{
    public static class DirectoryHelper
    {
        public static void EnsureExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
