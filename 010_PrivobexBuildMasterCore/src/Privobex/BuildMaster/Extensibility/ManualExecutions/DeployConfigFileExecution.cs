/*
 * Deploys one version of a configuration file instance to a server. It loads the file and the
 * requested version of the instance from the database, then runs the text through
 * ConfigurationFileDeployer. The variable context is built from the version's application and
 * environment and the target server. Only if no message of Error level or higher was logged does
 * it write the result as UTF-8 through the server agent's file operations and record a deployment
 * row with the final path. The persistent properties are the whole input, and ExecuteAsync keeps
 * no other state between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Writes one version of a configuration file instance, its variables processed, to a path on a server,
    /// and records the deployment.
    /// </summary>
    public sealed class DeployConfigFileExecution : GeneralExecution
    {
        [Persistent] public int ConfigFileId { get; set; }
        [Persistent] public string InstanceName { get; set; }
        [Persistent] public int Version { get; set; }
        /// <summary>
        /// May be null or empty; then FileName alone is the target path and no directory is
        /// created.
        /// </summary>
        [Persistent] public string DeployPath { get; set; }
        [Persistent] public string FileName { get; set; }
        [Persistent] public int ServerId { get; set; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var log = context.Log;
            // Both lookups throw before anything is processed or written, so a missing file or
            // version fails the execution with nothing deployed.
            var configFile = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigFileId).ConfigurationFiles_Extended.FirstOrDefault()
                ?? throw new InvalidOperationException($"Configuration file {this.ConfigFileId} was not found.");
            var version = DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigFileId, this.InstanceName, this.Version).FirstOrDefault()
                ?? throw new InvalidOperationException($"Configuration file {configFile.FilePath_Text} has no version {this.Version} of instance {this.InstanceName}.");

            // Captured by the MessageLogged handler below, so any message at Error level or higher
            // during WriteAsync marks the run failed.
            var failed = false;
            var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions
            {
                ConfigurationFileId = this.ConfigFileId,
                InstanceName = this.InstanceName,
                VersionNumber = this.Version,
                VariableReplacementCode = configFile.VariableReplacement_Code
            });
            // Attached before WriteAsync, so every deployer message reaches the execution log at
            // its own level and can set the failed flag.
            deployer.MessageLogged += (s, e) =>
            {
                failed |= e.Level >= MessageLevel.Error;
                log.Log(e.Level, e.Message);
            };

            // The group id is null when the application cache has no entry for the version's
            // application; the environment comes from the stored version, not from the target
            // server.
            var buildMasterContext = new SimpleBuildMasterContext(
                ApplicationCache.GetApplication(version.Application_Id)?.ApplicationGroup_Id,
                version.Application_Id,
                environmentId: version.Environment_Id,
                serverId: this.ServerId,
                executionId: context.ExecutionId
            );
            // The whole processed text is buffered in memory, so nothing reaches the server until
            // processing has finished.
            var text = new StringWriter();
            await deployer.WriteAsync(buildMasterContext, new BuildMasterVariableEvaluationContext(buildMasterContext), text).ConfigureAwait(false);
            // Checked after WriteAsync returns, because errors reported as messages do not throw
            // on their own; this keeps a partly processed file from being written.
            if (failed)
                throw new InvalidOperationException("The configuration file could not be processed; nothing was deployed.");

            using var agent = BuildMasterAgent.Create(this.ServerId);
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            // The separator comes from the agent, so the path fits the target system, and trailing
            // separators are trimmed so none is doubled. Example with a backslash separator:
            // DeployPath "C:\app\" and FileName "web.config" give "C:\app\web.config".
            var path = string.IsNullOrEmpty(this.DeployPath) ? this.FileName : this.DeployPath.TrimEnd(fileOps.DirectorySeparator) + fileOps.DirectorySeparator + this.FileName;

            log.LogInformation($"Deploying {configFile.FilePath_Text} ({this.InstanceName}, version {this.Version}) to {path}...");
            // A directory is created only when a deploy path is given; a bare FileName is written
            // as it stands.
            if (!string.IsNullOrEmpty(this.DeployPath))
                await fileOps.CreateDirectoryAsync(this.DeployPath).ConfigureAwait(false);
            using (var contents = new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(text.ToString())))
                await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);

            // Recorded only after the write has succeeded, so a failed write leaves no deployment
            // row; the stored path is the one actually written.
            await DB.ConfigurationFiles_RecordDeploymentAsync(this.ConfigFileId, this.InstanceName, this.Version, context.ExecutionId, this.ServerId, version.Environment_Id, path).ConfigureAwait(false);
            log.LogInformation("Configuration file deployed.");
        }
    }
}
