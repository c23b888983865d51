using System.IO;

namespace Privobex.IO
{
    public static class DirectoryEx
    {
        /// <summary>
        /// Deletes the directory with everything in it, read-only files too; a missing directory is no error.
        /// </summary>
        public static void Delete(string path)
        {
            if (!Directory.Exists(path))
                return;

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);

            Directory.Delete(path, true);
        }
    }
}
