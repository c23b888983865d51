/*
 * Carries out the Deploy-ConfigFile operation. It finds the application's configuration file by
 * name and picks the instance's highest version. It then runs ConfigurationFileDeployer into an
 * in-memory writer. Only if no error-level message was logged does it write the result through the
 * server's file operations and record the deployment. Any error from the deployer becomes an
 * ExecutionFailureException before anything touches the server.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    /// <summary>
    /// Writes the latest version of an instance of the application's configuration file, its variables replaced in
    /// the script's context, to the server in context, and records the deployment.
    /// </summary>
    [ScriptAlias("Deploy-ConfigFile")]
    [ScriptNamespace("BuildMaster")]
    [DisplayName("Deploy Configuration File")]
    [Description("Deploys an instance of a configuration file, its variables replaced, to the server in context.")]
    public sealed class DeployConfigFileOperation : Operation, IExecutingOperation
    {
        [Description("The configuration file's name.")]
        public string ConfigFileName { get; set; }
        [Description("The instance deployed.")]
        public string Instance { get; set; }
        [Description("The file written, or the directory it is written to under the configuration file's name; the working directory when not given.")]
        public string To { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var buildMasterContext = (IBuildMasterContext)context;
            // The name is matched against ConfigurationFile_Name, or against FilePath_Text when
            // the file has no name, ignoring case.
            var configFile = DB.ConfigurationFiles_GetConfigurationFiles(buildMasterContext.ApplicationId).ConfigurationFiles_Extended
                .FirstOrDefault(f => string.Equals(f.ConfigurationFile_Name ?? f.FilePath_Text, this.ConfigFileName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ExecutionFailureException($"The application has no configuration file {this.ConfigFileName}.");
            // The latest version is chosen here and passed on explicitly, so the deployer and the
            // recorded deployment use the same version number.
            var version = DB.ConfigurationFiles_GetConfigurationFileVersion(configFile.ConfigurationFile_Id, this.Instance, null)
                .Where(v => string.Equals(v.Instance_Name, this.Instance, StringComparison.OrdinalIgnoreCase))
                .MaxBy(v => v.Version_Number)
                ?? throw new ExecutionFailureException($"Configuration file {this.ConfigFileName} has no instance {this.Instance}.");

            var failed = false;
            var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions
            {
                ConfigurationFileId = configFile.ConfigurationFile_Id,
                InstanceName = this.Instance,
                VersionNumber = version.Version_Number,
                VariableReplacementCode = configFile.VariableReplacement_Code
            });
            // Each deployer message goes on to this operation's log; a level of Error or above
            // marks the run as failed.
            deployer.MessageLogged += (s, e) =>
            {
                failed |= e.Level >= MessageLevel.Error;
                this.Log(e);
            };
            // The output is buffered in memory so that a failed processing step writes nothing to
            // the server.
            var text = new StringWriter();
            await deployer.WriteAsync(buildMasterContext, new BuildMasterVariableEvaluationContext(context, context.ExecuterContext), text).ConfigureAwait(false);
            if (failed)
                throw new ExecutionFailureException("The configuration file could not be processed; nothing was deployed.");

            // The server in context is checked only after processing, so variable and template
            // errors are reported first.
            var fileOps = (context.Agent ?? throw new ExecutionFailureException("There is no server in context.")).GetService<IFileOperationsExecuter>();
            var path = context.ResolvePath(this.To);
            // The target counts as a directory when To is empty, ends in a slash or backslash, or
            // names an existing directory. The file name is then taken from FilePath_Text, else
            // from the configuration file's name. For example, To "conf/" with FilePath_Text
            // "cfg/web.config" writes web.config inside the resolved conf directory.
            if (string.IsNullOrEmpty(this.To) || this.To.EndsWith('/') || this.To.EndsWith('\\') || await IsDirectoryAsync(fileOps, path).ConfigureAwait(false))
                path = PathEx.Combine(fileOps.DirectorySeparator, path, PathEx.GetFileName(AH.CoalesceString(configFile.FilePath_Text, configFile.ConfigurationFile_Name)));

            this.LogInformation($"Deploying {this.ConfigFileName} ({this.Instance}, version {version.Version_Number}) to {path}...");
            // The parent directory is created first, so a target directory that doesn't exist yet
            // still receives the file.
            await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(path)).ConfigureAwait(false);
            // The buffered text is encoded with the same UTF-8 encoding the deployer used to
            // decode stored versions.
            using (var contents = new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(text.ToString())))
                await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);

            // The deployment is recorded only after the write has returned, with the execution,
            // server, environment and final path.
            await DB.ConfigurationFiles_RecordDeploymentAsync(configFile.ConfigurationFile_Id, this.Instance, version.Version_Number, buildMasterContext.ExecutionId, buildMasterContext.ServerId, buildMasterContext.EnvironmentId, path).ConfigureAwait(false);
            this.LogInformation("Configuration file deployed.");
        }

        /// <summary>
        /// No progress is reported while the operation runs.
        /// </summary>
        public ExecutingOperationProgress GetProgress() => null;

        private static async Task<bool> IsDirectoryAsync(IFileOperationsExecuter fileOps, string path)
        {
            // Decides whether the path is a directory by listing its parent and looking for a
            // directory entry with the same name, compared case-sensitively; trailing separators
            // are stripped first.
            var parent = PathEx.GetDirectoryName(path.TrimEnd('/', '\\'));
            // A path with no parent, such as a bare name, is never treated as a directory.
            if (string.IsNullOrEmpty(parent))
                return false;

            try
            {
                var entries = await fileOps.GetFileSystemInfosAsync(parent).ConfigureAwait(false);
                return entries.OfType<SlimDirectoryInfo>().Any(d => string.Equals(d.Name, PathEx.GetFileName(path.TrimEnd('/', '\\')), StringComparison.Ordinal));
            }
            catch (DirectoryNotFoundException)
            {
                // A parent that doesn't exist means the target can't be an existing directory.
                return false;
            }
        }
    }
}
