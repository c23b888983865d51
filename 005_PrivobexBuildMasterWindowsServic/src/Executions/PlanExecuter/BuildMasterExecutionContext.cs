using Privobex.Agents;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

/// <summary>
/// Where a statement of an execution runs: the execution's ids, and the server, agent, role and directory
/// that the enclosing context blocks set. Each With… call returns a copy; the copy a statement runs with
/// also carries that statement's executer context and log scope.
/// </summary>
internal sealed class BuildMasterExecutionContext : IOperationExecutionContext, IBuildMasterContext, ICredentialResolutionContext
{
    private string directory;

    public BuildMasterExecutionContext(OtterScriptExecuter executer)
    {
        this.Executer = executer;
    }

    public OtterScriptExecuter Executer { get; }
    public ServerInfo Server { get; private set; }
    public BuildMasterAgent Agent => this.Server?.Agent;
    public ServerRoleInfo Role { get; private set; }
    public IExecuterContext ExecuterContext { get; private set; }
    /// <summary>The log scope of the operation that runs with this context; null between operations.</summary>
    public ScopedLogger CurrentLogScope { get; set; }

    public int? ApplicationGroupId => this.Executer.ApplicationGroupId;
    public int? ApplicationId => this.Executer.ApplicationId;
    public int? ProjectId => this.Executer.ApplicationId;
    public int? ReleaseId => this.Executer.ReleaseId;
    public int? BuildId => this.Executer.BuildId;
    public int? PromotionId => this.Executer.PromotionId;
    public int? EnvironmentId => this.Executer.EnvironmentId;
    public int? ExecutionId => this.Executer.ExecutionId;
    public RaftItemId PipelineId => this.Executer.PipelineId;
    public string PipelineStageName => this.Executer.PipelineStageName;
    public int? ServerId => this.Server?.ServerId;
    public string ServerName => this.Server?.ServerName;
    public int? ServerRoleId => this.Role?.ServerRoleId;
    public CancellationToken CancellationToken => this.ExecuterContext?.CancellationToken ?? default;

    /// <summary>
    /// The directory statements run in on the server in context: the execution's own directory on it, or
    /// the directory set by a directory block (a relative one under the execution's directory); null with
    /// no server in context.
    /// </summary>
    public string WorkingDirectory
    {
        get
        {
            if (this.Agent == null)
                return this.directory;

            var fileOps = this.Agent.GetService<IFileOperationsExecuter>();
            var baseDirectory = fileOps.GetExecutionBaseDirectory(this);
            if (string.IsNullOrEmpty(this.directory))
                return baseDirectory;
            if (PathEx.IsPathRooted(this.directory))
                return this.directory;

            return PathEx.Combine(fileOps.DirectorySeparator, baseDirectory, this.directory);
        }
    }

    public BuildMasterExecutionContext WithServer(ServerInfo server) => this.With(c => c.Server = server);
    public BuildMasterExecutionContext WithAgent(BuildMasterAgent agent) => this.With(c => c.Server = this.Server.WithDifferentAgent(agent));
    public BuildMasterExecutionContext WithRole(ServerRoleInfo role) => this.With(c => c.Role = role);
    public BuildMasterExecutionContext WithExecuterContext(IExecuterContext context) => this.With(c => c.ExecuterContext = context);
    /// <summary>A relative directory is taken from the current one.</summary>
    public BuildMasterExecutionContext WithDirectory(string directory) => this.With(c => c.directory = string.IsNullOrEmpty(this.directory) || PathEx.IsPathRooted(directory) ? directory : PathEx.Combine(this.directory, directory));

    /// <summary>
    /// Runs after an operation succeeds, before its outputs are read back. Operations write what they change
    /// through the agent and database at once, so this context holds nothing back to write.
    /// </summary>
    public Task CommitAfterOperationAsync() => Task.CompletedTask;

    private BuildMasterExecutionContext With(Action<BuildMasterExecutionContext> change)
    {
        var copy = (BuildMasterExecutionContext)this.MemberwiseClone();
        change(copy);
        return copy;
    }
}
