/*
 * Deletes the files in the agent's temporary folder that were last written more than Days days
 * ago, then removes old folders that no longer hold any file, and returns the deleted-file count
 * as the job's response. The extension method builds the job, forwards its log messages to a sink
 * and runs it through an executer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>
    /// Deletes what is older than a number of days from the agent's temporary folder (<see cref="AgentTempPath"/>);
    /// the response is the number of files deleted.
    /// </summary>
    public sealed class CleanTempDirectoryJob : RemoteJob
    {
        /// <summary>The folder where the agent keeps its temporary files.</summary>
        public static string AgentTempPath => Path.Combine(Path.GetTempPath(), "PrivobexAgent");

        public int Days { get; set; }

        public override Task<object?> ExecuteAsync(CancellationToken cancellationToken)
        {
            var root = new DirectoryInfo(AgentTempPath);
            int deleted = 0;
            if (root.Exists)
            {
                // The cutoff: with Days = 7, files last written more than seven days before now
                // go; a negative Days puts the cutoff in the future, so every file qualifies.
                var before = DateTime.UtcNow.AddDays(-this.Days);
                foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Checked before each file, so a cancel stops between deletions and keeps
                    // those already made.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (file.LastWriteTimeUtc >= before)
                        continue;
                    try
                    {
                        file.Delete();
                        deleted++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        this.Log(MessageLevel.Warning, $"Could not delete {file.FullName}: {ex.Message}");
                    }
                }

                // Longest paths first, so subfolders are handled before their parents; a folder
                // goes only if no file is left anywhere beneath it.
                foreach (var dir in root.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Length))
                {
                    if (dir.Exists && dir.LastWriteTimeUtc < before && !dir.EnumerateFiles("*", SearchOption.AllDirectories).Any())
                        dir.Delete(true);
                }
            }

            this.Log(MessageLevel.Information, $"Deleted {deleted} temporary files older than {this.Days} days from {root.FullName}.");
            return Task.FromResult<object?>(deleted);
        }
    }

    public static class RemoteJobExecuterExtensions
    {
        /// <summary>Deletes the agent's temporary files older than <paramref name="days"/> days, logging what the agent reports.</summary>
        public static async Task CleanTempDirectoryAsync(this IRemoteJobExecuter executer, ILogSink log, int days, CancellationToken cancellationToken)
        {
            var job = new CleanTempDirectoryJob { Days = days };
            // A null sink drops the job's messages.
            job.MessageLogged += (_, e) => log?.Log(e);
            await executer.ExecuteJobAsync(job, cancellationToken).ConfigureAwait(false);
        }
    }
}
