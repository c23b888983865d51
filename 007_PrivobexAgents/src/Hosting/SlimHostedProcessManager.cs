using System;
using System.IO;
using Privobex.Agents.Commands;

#nullable enable

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// Keeps the files of the agents that this process hosts, one folder per agent type (and instance),
    /// under the folder of the hosting program.
    /// </summary>
    internal sealed class SlimHostedProcessManager
    {
        private static readonly Lazy<SlimHostedProcessManager> instance = new(() => new SlimHostedProcessManager(Path.Combine(AppContext.BaseDirectory, "Agents")));
        private readonly object installLock = new();

        private readonly string rootPath;

        private SlimHostedProcessManager(string rootPath) => this.rootPath = rootPath;

        public static SlimHostedProcessManager Instance => instance.Value;

        /// <summary>
        /// Writes the update's assemblies to the agent's folder (<paramref name="agentRootPath"/>, or the agent type's folder
        /// under this program's when null) and its extensions to the agent's Extensions folder, where the extensions it
        /// names for deletion are deleted.
        /// </summary>
        public void InstallAgentUpdate(UpdateAgentCommand update, string? agentRootPath = null)
        {
            if (update == null)
                throw new ArgumentNullException(nameof(update));

            var agentPath = agentRootPath ?? Path.Combine(this.rootPath, update.AgentType.ToString());
            if (!string.IsNullOrEmpty(update.InstanceId))
                agentPath = Path.Combine(agentPath, update.InstanceId);

            lock (this.installLock)
            {
                WriteFiles(agentPath, update.Assemblies);
                WriteFiles(Path.Combine(agentPath, "Extensions"), update.Extensions);
                foreach (var name in update.DeleteExtensions ?? [])
                {
                    var path = Path.Combine(agentPath, "Extensions", Path.GetFileName(name));
                    if (File.Exists(path))
                        File.Delete(path);
                }
            }
        }

        private static void WriteFiles(string path, UpdateAgentCommand.UpdateFile[]? files)
        {
            if (files == null || files.Length == 0)
                return;

            Directory.CreateDirectory(path);
            foreach (var file in files)
            {
                if (file?.Data == null)
                    continue;

                var target = Path.Combine(path, file.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var temp = target + ".tmp";
                using (var output = File.Create(temp))
                    file.Data.CopyTo(output);

                File.Move(temp, target, true);
                File.SetLastWriteTimeUtc(target, file.LastWriteTime);
            }
        }
    }
}
