/*
 * File helpers over System.IO: an existence check, a delete that first resets attributes such as
 * read-only and ignores missing files, a snapshot of full path, length and UTC write time, and an
 * opener with a 4096-byte buffer.
 */
using System.IO;

namespace Privobex.IO
{
    public static class FileEx
    {
        public static bool Exists(string path) => File.Exists(path);
        /// <summary>
        /// Deletes the file, read-only or not; a missing file is no error.
        /// </summary>
        public static void Delete(string path)
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        public static SlimFileInfo GetInfo(string path)
        {
            var info = new FileInfo(path);
            return new SlimFileInfo(info.FullName, info.Length, info.LastWriteTimeUtc);
        }
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) => new(path, mode, access, share, 4096, options);
    }
}
