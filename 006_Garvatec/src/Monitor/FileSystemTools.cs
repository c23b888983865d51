using System.IO;

namespace Garvatec.Monitor
{
    public static class FileSystemTools
    {
        /// <summary>
        /// Creates the folder that the file path lies in, when missing.
        /// </summary>
        public static void EnsurePathExists(string fileNamePath)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(fileNamePath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Clears the file's read-only attribute so it can be overwritten or deleted.
        /// </summary>
        public static void MakeFileWriteable(string fileNamePath)
        {
            FileAttributes attributes = File.GetAttributes(fileNamePath);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(fileNamePath, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
