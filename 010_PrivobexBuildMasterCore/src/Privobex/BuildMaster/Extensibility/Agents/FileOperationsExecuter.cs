using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>Where executions work on a server, over the server's file operations.</summary>
    public static class FileOperationsExecuter
    {
        /// <summary>The directory under which each execution has its own directory on the server.</summary>
        public static string GetBaseWorkingDirectory(IFileOperationsExecuter fileOps) => PathEx.Combine(fileOps.DirectorySeparator, fileOps.TempPath, "_BMWRK");

        /// <summary>The execution's own directory (_E{id}) under the base working directory; the base itself without an execution.</summary>
        public static string GetExecutionBaseDirectory(this IFileOperationsExecuter fileOps, IBuildMasterContext context)
        {
            var baseDirectory = GetBaseWorkingDirectory(fileOps);
            return context.ExecutionId == null ? baseDirectory : PathEx.Combine(fileOps.DirectorySeparator, baseDirectory, "_E" + context.ExecutionId);
        }

        /// <summary>Deletes the directories one after the other, waiting for each.</summary>
        public static void DeleteDirectories(IFileOperationsExecuter fileOps, string[] directories)
        {
            foreach (var directory in directories)
                fileOps.DeleteDirectoryAsync(directory).GetAwaiter().GetResult();
        }
    }
}
