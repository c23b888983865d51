using System;
using System.IO;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Finds the folders the agent keeps its files in, creating them when missing.
    /// </summary>
    public static class PathManager
    {
        public static string FindBestPath(PathType pathType)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root))
                root = Path.GetTempPath();

            string path = Path.Combine(root, "Garvatec", pathType == PathType.LocalConfiguration ? "Configuration" : pathType.ToString());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
