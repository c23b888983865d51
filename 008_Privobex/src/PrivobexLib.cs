using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Privobex
{
    public static class PrivobexLib
    {
        public static UTF8Encoding UTF8Encoding { get; } = new UTF8Encoding(false);
        public static Task CompletedTask => Task.CompletedTask;
        public static string ApplicationName { get; } = (Assembly.GetEntryAssembly() ?? typeof(PrivobexLib).Assembly).GetName().Name;
        public static Version ApplicationVersion { get; } = (Assembly.GetEntryAssembly() ?? typeof(PrivobexLib).Assembly).GetName().Version;
    }
}
