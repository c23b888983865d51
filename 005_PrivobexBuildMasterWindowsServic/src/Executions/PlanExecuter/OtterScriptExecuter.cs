/*
 * Runs one compiled plan and serves as the host the execution engine calls back into while it
 * runs. The plan is wrapped in an ExecuterThread that is created lazily. The engine then asks this
 * object to resolve server, directory and role contexts, global variables and templates, to run
 * operations, to create log scopes and to take named locks. A root instance owns its execution
 * log. When the run ends it deletes each cached server's temp directory, disposes the agents and
 * completes the log. A nested instance comes from CreateNested. It borrows its parent's log scope
 * and context, rethrows unexpected exceptions to the parent and leaves cleanup to the root. The
 * server cache and the lock-sequence table are shared by all callbacks on one instance.
 * GetServerAsync fills the cache, and the cleanup at the end reads it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Garvatec.Agent.Metrics;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Executer.Templates;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.Credentials;
using Privobex.IO;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

/// <summary>
/// Nested instances made by CreateNested share this instance's Execution and start data but have
/// their own server cache and lock table.
/// </summary>
internal sealed class OtterScriptExecuter : IExecutionHostEnvironment, IHasNamespacedTemplates, IGlobalLockProvider, INestedExecution, IExtendedContextSetter, INestedOtterScript
{
    /// <summary>
    /// Start data shared with nested instances. It supplies server roles, server-to-environment
    /// associations, environment names and deployment variables. When none is passed, an empty
    /// instance is used.
    /// </summary>
    private readonly ExecuterStartData esd;
    /// <summary>
    /// Built on first access to Executer, so the constructor starts nothing. Cancel and GetStatus
    /// also force its creation.
    /// </summary>
    private readonly Lazy<ExecuterThread> executerLazy;
    private readonly Lazy<BuildMasterExecutionContext> defaultContextLazy;
    private readonly Lazy<ScopedExecutionLog> rootExecutionLogLazy;
    /// <summary>
    /// Compiled script exposed through INestedOtterScript.CompiledScript. It is null for root
    /// instances and for nested instances built from a bare plan.
    /// </summary>
    private readonly ScriptProcessorOutput nestedOutput;
    /// <summary>
    /// Set by either SetAdditionalVariables overload. When present, these entries are looked up
    /// before cascaded variables and so shadow them.
    /// </summary>
    private IReadOnlyDictionary<RuntimeVariableName, IRuntimeVariable> nestedVariables;
    /// <summary>
    /// Server cache keyed by name, ignoring case. Every access in GetServerAsync and the cleanup
    /// snapshot holds lock(this.servers).
    /// </summary>
    internal Dictionary<string, ServerInfo> servers = new(StringComparer.OrdinalIgnoreCase);
    internal readonly object logLock = new();
    /// <summary>
    /// Maps each held lock name, ignoring case, to the queue sequence number the database returned
    /// on entry. ReleaseLock needs that number to leave the queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> acquiredGlobalLocks = new(StringComparer.OrdinalIgnoreCase);

    public OtterScriptExecuter(IExecutionData exec, ScopedStatementBlock plan, ExecuterStartData startData = null, ActiveNamedScope rootLogScope = null, BuildMasterExecutionContext rootContext = null, ScriptProcessorOutput nestedOutput = null)
    {
        this.Execution = exec;
        this.esd = startData ?? new();
        // Nested depends only on whether a parent log scope was passed. It switches off cleanup
        // and log completion in ExecuteAsync and makes unexpected exceptions propagate.
        this.Nested = rootLogScope != null;
        this.nestedOutput = nestedOutput;

        // Uses the parent's context when one is supplied. Otherwise it builds a fresh context
        // bound to this host.
        this.defaultContextLazy = new(() => rootContext ?? new(this));
        this.executerLazy = new(() => new(new AnonymousBlockStatement(plan), this, rootLogScope));
        // A nested instance logs into its parent's scope, and the cast requires that scope to be a
        // ScopedLogger. A root instance creates a new log keyed by the execution id.
        this.rootExecutionLogLazy = new(() =>
            this.Nested
                ? ((ScopedLogger)rootLogScope).Scope
                : ScopedExecutionLog.Create(this.ExecutionId));
    }

    public int? ApplicationId => this.Execution.Application_Id;
    public int? ApplicationGroupId => this.Execution.ApplicationGroup_Id;
    public int? ReleaseId => this.Execution.Release_Id;
    public string ReleaseNumber => this.Execution.Release_Number;
    public int? BuildId => this.Execution.Build_Id;
    public int? EnvironmentId => this.Execution.Environment_Id;
    public int ExecutionId => this.Execution.Execution_Id;
    public int? PromotionId => this.Execution.Promotion_Id;

    /// <summary>
    /// Parsed from the application id and pipeline name each time it is read.
    /// </summary>
    public RaftItemId PipelineId => RaftItemId.TryParse(RaftItemType.Pipeline, this.Execution.Application_Id, this.Execution.Pipeline_Name);
    public string PipelineStageName => this.Execution.PipelineStage_Name;

    public ExecuterThread Executer => this.executerLazy.Value;
    public IExecutionData Execution { get; }
    public string ExecutionMode => this.Execution.ExecutionMode_Code;
    private bool Nested { get; }
    internal ScopedExecutionLog RootExecutionLog => this.rootExecutionLogLazy.Value;

    object IExecutionHostEnvironment.DefaultExternalContext => this.defaultContextLazy.Value;
    ScriptProcessorOutput INestedOtterScript.CompiledScript => this.nestedOutput;

    public void Cancel()
    {
        // Goes through the lazy Executer, so cancelling before execution still creates the thread
        // object.
        this.Executer.Cancel();
    }

    public ExecuterThreadStatus GetStatus() => this.Executer.GetDetailedStatus();

    /// <summary>
    /// Maps every outcome to an ExecutionStatus. The only exception that escapes is an unexpected
    /// one in a nested instance.
    /// </summary>
    public async Task<ExecutionStatus> ExecuteAsync()
    {
        try
        {
            return await this.Executer.ExecuteAsync();
        }
        catch (Exception ex)
        {
            // An ExecutionFailureException becomes Error without logging here. An operation that
            // throws one has already written its message in ExecuteActionAsync.
            if (ex is not ExecutionFailureException)
            {
                // A nested instance rethrows, so the parent's action handling decides how to log
                // and score the failure.
                if (this.Nested)
                    throw;
                Logger.Log(MessageLevel.Error, "Unhandled exception in executer.", "Executer", ex.ToString(), ex);
            }

            return ExecutionStatus.Error;
        }
        finally
        {
            // Only the root does this. Cleanup runs first because it writes to a child of the root
            // log scope, which must still be open before CompleteAllAsync closes it.
            if (!this.Nested)
            {
                await ExecutionCompleteAsync();
                await this.rootExecutionLogLazy.Value.CompleteAllAsync();
            }
        }
    }

    /// <summary>
    /// Returns the cached or newly loaded server, or null when the name is unknown or the server is
    /// inactive. A non-null server is returned only after the scan wait completes.
    /// </summary>
    public async ValueTask<ServerInfo> GetServerAsync(string serverName, ILogSink log, CancellationToken cancellationToken)
    {
        var server = await GetServerNoVerifyAsync();
        if (server != null)
        {
            await ServerCheckerRunner.WaitForServerToBeScannedAsync(server.ServerId, cancellationToken);
        }

        return server;

        async ValueTask<ServerInfo> GetServerNoVerifyAsync()
        {
            // Fast path. The lock covers only the dictionary read and is never held across an
            // await.
            lock (this.servers)
            {
                if (this.servers.TryGetValue(serverName, out var cachedServer))
                    return cachedServer;
            }

            // Cache miss. The server row is loaded and its agent built outside the lock, so two
            // callers asking for the same name can both get here.
            var server = await DB.Servers_GetServerByNameAsync(serverName);
            if (server == null)
            {
                log?.LogError($"Server {serverName} not found.");
                return null;
            }
            // Inactive servers are reported and rejected, and they are not cached, so a later call
            // queries the database again.
            if (!server.Active_Indicator)
            {
                log?.LogError($"Cannot use server {server.Server_Name} because it is marked as inactive.");
                return null;
            }

            // The execution base directory for this application and execution is created on the
            // new agent before the server is published to the cache.
            var newServer = ServerInfo.GetServerInfo(server);
            var fileOps = newServer.Agent.GetService<IFileOperationsExecuter>();

            // Any failure creating the directory is swallowed, so the server is still cached and
            // returned.
            try
            {
                await fileOps.CreateDirectoryAsync(fileOps.GetExecutionBaseDirectory(new SimpleBuildMasterContext(applicationId: this.ApplicationId, executionId: this.ExecutionId)));
            }
            catch
            {

            }

            lock (this.servers)
            {
                // Second check under the lock. If a concurrent caller already cached this name,
                // its entry wins and the agent just built is disposed, so only one agent per name
                // stays cached.
                if (this.servers.TryGetValue(serverName, out var cachedServer))
                {
                    newServer?.Agent?.Dispose();
                    return cachedServer;
                }
                else
                {
                    this.servers.Add(newServer.ServerName, newServer);
                }
            }

            return newServer;
        }
    }

    /// <summary>
    /// Deletes this execution's temp directory on every cached server in parallel. Each server gets
    /// its own child log scope under a "Cleanup" scope.
    /// </summary>
    private async Task CleanTempDirectoriesAsync()
    {
        using var logger = ((ScopedLogger)this.Executer.RootLogScope).Scope.CreateChildScope("Cleanup");
        logger.LogDebug("Cleaning up...");

        ServerInfo[] serversCopy;
        lock (this.servers)
        {
            // Snapshot under the lock, so the parallel tasks never touch the dictionary itself.
            serversCopy = this.servers.Values.ToArray();
        }

        var deleteTasks = new Task[serversCopy.Length];
        for (int i = 0; i < serversCopy.Length; i++)
        {
            var server = serversCopy[i];
            deleteTasks[i] = Task.Run(async () =>
            {
                using var serverLogger = logger.CreateChildScope(server.ServerName);
                await server.DeleteExecutionTempDirectoryAsync(this.ExecutionId, serverLogger);
            });
        }

        // If any delete fails, WhenAll rethrows after all tasks finish. ExecutionCompleteAsync
        // swallows that, and agent disposal still happens.
        await Task.WhenAll(deleteTasks);
        logger.LogDebug("Cleanup complete.");
    }

    /// <summary>
    /// Turns a context switch in the script into a new context object. The supported kinds are
    /// server, directory, and role when the execution mode code is "B". The current context is
    /// never changed in place.
    /// </summary>
    public async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
    {
        var current = (BuildMasterExecutionContext)currentContext.ExternalContext;

        if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
        {
            ServerInfo newContextValue;
            try
            {
                // Any error, including a restriction violation, is wrapped in an
                // ExecutionFailureException that carries the full exception text.
                newContextValue = await this.GetServerAsync(contextValue, currentContext.LogScope as ScopedLogger, currentContext.CancellationToken);
                if (BuildMasterConfig.Agents.EnforceServerRestrictions)
                {
                    this.ThrowIfServerIsRestricted(newContextValue, this.EnvironmentId);
                }
            }
            catch (Exception ex)
            {
                throw new ExecutionFailureException($"Unable to initialize server {contextValue}: {ex}");
            }
            // GetServerAsync returns null for unknown or inactive servers, and that also fails the
            // statement.
            if (newContextValue == null)
                throw new ExecutionFailureException($"Could not resolve server {contextValue}");

            return current.WithServer(newContextValue);
        }
        else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
        {
            return current.WithDirectory(contextValue);
        }
        else if (this.ExecutionMode == "B" && string.Equals("role", contextType, StringComparison.OrdinalIgnoreCase))
        {
            // A role block is skipped rather than failed when there is no server in context, the
            // role name is unknown, or the current server is not in the role. For example, role
            // ServerIds {3, 7} with current server 5 yields SkipToken.
            if (current.ServerId == null)
                return ExecuterThread.SkipToken;

            var role = this.esd.ServerRoles.GetValueOrDefault(contextValue);
            if (role == null)
                return ExecuterThread.SkipToken;

            if (!role.ServerIds.Contains(current.ServerId.Value))
                return ExecuterThread.SkipToken;

            return current.WithRole(role);
        }

        // Any other context kind, or "role" in a different execution mode, fails the statement.
        throw new ExecutionFailureException(true, "Invalid context: " + contextType);
    }
    /// <summary>
    /// Looks up a global variable. If it is a BuildMasterVariable marked EvaluateVariables, its
    /// value is expanded in place against the current executer context before it is returned.
    /// </summary>
    public async Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
    {
        var var = await this.TryGetGlobalVariableInternalAsync(variableName, context);

        if (var is BuildMasterVariable bmVariable && bmVariable.EvaluateVariables)
        {
            var execContext = ((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context);

            await bmVariable.ExpandValueAsync(v =>
            {
                // A scalar is reparsed as a processed string so that expressions embedded in its
                // text are evaluated. List and map values are converted as they are.
                var value = v.ValueType == RuntimeValueType.Scalar
                    ? ProcessedString.Parse(v.AsString())
                    : ProcessedString.FromRuntimeValue(v);
                return value.EvaluateValueAsync(new ExecutionVariableEvaluationContext(execContext));
            });
        }

        return var;
    }

    /// <summary>
    /// Nested is true only when context.CurrentLogScope is not null. ExecuteActionAsync sets that
    /// scope while an operation runs, so a script started from an operation logs under that
    /// operation's scope.
    /// </summary>
    public OtterScriptExecuter CreateNested(ScriptProcessorOutput output, BuildMasterExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(output.Script);
        ArgumentNullException.ThrowIfNull(context);
        return new(this.Execution, output.Script, this.esd, context.CurrentLogScope, context, output);
    }
    public OtterScriptExecuter CreateNested(ScopedStatementBlock plan, BuildMasterExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(context);
        return new(this.Execution, plan, this.esd, context.CurrentLogScope, context, null);
    }

    /// <summary>
    /// Runs one action statement as an operation. A timing metric is written for every outcome,
    /// including thrown exceptions.
    /// </summary>
    async Task<ActionExecutionResult> IExecutionHostEnvironment.ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
    {
        var metric = new OtterScriptOperationEventMetric(actionStatement.ActionName.FullName);
        try
        {
            // For backwards compatibility
            if (string.Equals(actionStatement.ActionName.Name, "PSCall", StringComparison.OrdinalIgnoreCase)
                || string.Equals(actionStatement.ActionName.Name, "PSVerify", StringComparison.OrdinalIgnoreCase)
                || string.Equals(actionStatement.ActionName.Name, "PSEnsure", StringComparison.OrdinalIgnoreCase))
            {
                // PSCall, PSVerify and PSEnsure whose first positional argument lacks ".ps1" are
                // warned about and rerouted to the same name plus "1". For example, PSCall Build
                // becomes PSCall1 Build, keeping the namespace and arguments.
                var firstPositionalArg = actionStatement.PositionalArguments.FirstOrDefault();
                if (firstPositionalArg != null && !firstPositionalArg.EndsWith(".ps1"))
                {
                    context.LogScope.Log(Privobex.ExecutionEngine.LogLevel.Warning, actionStatement.ActionName.Name + " " + actionStatement.PositionalArguments.FirstOrDefault() + " is improperly formatted: A file extension (.ps1) was expected, and a \"Parameters\" argument was expected. This may result in errors upon execution.");
                    actionStatement = new(
                        new(actionStatement.ActionName.Name + "1", actionStatement.ActionName.Namespace),
                        actionStatement.Arguments,
                        positionalArguments: actionStatement.PositionalArguments,
                        namedReturn: actionStatement.OutArguments
                    );
                }
            }

            var bmContext = ((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context);

            // The operation type is looked up by namespace and name. An unresolved type is logged
            // and returns Fault before anything is instantiated.
            var operationType = ExtensionsManager.TryGetOperation(actionStatement.ActionName.Namespace, actionStatement.ActionName.Name);
            if (operationType == null)
            {
                context.LogScope.Log(Privobex.ExecutionEngine.LogLevel.Error, $"Unable to resolve operation \"{actionStatement.ActionName}\". A BuildMaster extension may be missing.");
                return ExecutionStatus.Fault;
            }

            // The type must have a public parameterless constructor. Script arguments are mapped
            // onto the instance's properties before execution.
            var operation = (Operation)Activator.CreateInstance(operationType);
            await ScriptPropertyMapper.SetPropertiesAsync(operation, actionStatement, bmContext, context);

            // Starts at Normal and is only raised by the message handler below. It becomes the
            // status returned on success.
            var loggedStatus = ExecutionStatus.Normal;
            var logScopeName = Privobex.Extensibility.Operations.Operation.GetLogScopeName(operationType, actionStatement);

            // Each operation gets its own log scope under the statement's scope. AddReference here
            // is paired with Release in the inner finally.
            var currentLogScope = new ScopedLogger(this, context.LogScope.Current.Push(logScopeName), context.LogScope);
            currentLogScope.AddReference();
            bmContext.CurrentLogScope = currentLogScope;

            operation.MessageLogged += LoggedMessage;

            void LoggedMessage(object s, LogMessageEventArgs e)
            {
                // The status only escalates. A warning raises Normal to Warning, an error raises
                // it to Error, and once at Error later warnings leave it there.
                if (e.Level >= MessageLevel.Warning && loggedStatus < ExecutionStatus.Error)
                {
                    if (e.Level == MessageLevel.Error)
                        loggedStatus = ExecutionStatus.Error;
                    else if (e.Level == MessageLevel.Warning)
                        loggedStatus = ExecutionStatus.Warning;
                }

                LogSink.Log(currentLogScope, e.Level, e.Message);
            }

            bool serviceRequested = false;

            void ServiceRequested(object sender, ServiceRequestedEventArgs e)
            {
                // The agent in use is logged once per operation, on the first service request.
                if (serviceRequested)
                    return;

                serviceRequested = true;

                LogSink.Log(currentLogScope, MessageLevel.Debug, "Using " + bmContext.Agent.GetType().Name + " agent on " + bmContext.ServerName);
            }

            try
            {
                // A non-executing operation throws here. The general catch below logs it and
                // returns Error.
                if (operation is not IExecutingOperation execOperation)
                    throw new InvalidOperationException();

                // Lets the engine poll this operation's statement progress. It reports the default
                // value when the operation has no progress.
                context.SetReportProgressDelegate(() => execOperation.GetProgress()?.StatementProgress ?? default);

                if (bmContext.Agent != null)
                {
                    bmContext.Agent.ServiceRequested += ServiceRequested;
                }

                await execOperation.ExecuteAsync(bmContext);

                // Context changes are committed and outputs read back into script variables only
                // after a successful run. Exceptions skip both.
                await bmContext.CommitAfterOperationAsync();

                ScriptPropertyMapper.ReadOutputs(operation, actionStatement.OutArguments, context);
                return loggedStatus;
            }
            catch (AgentRequiredException ex)
            {
                LogSink.LogError(operation, ex.Message);
                return ExecutionStatus.Fault;
            }
            catch (AgentImpersonationException ex)
            {
                LogSink.LogError(operation, ex.Message);
                return ExecutionStatus.Error;
            }
            catch (ExecutionFailureException ex)
            {
                // The message is logged under the operation here, then replaced by a message-less
                // failure, so the error text is not repeated further up.
                if (!string.IsNullOrEmpty(ex.Message))
                    LogSink.LogError(operation, ex.Message);
                throw new ExecutionFailureException();
            }
            catch (Exception ex)
            {
                // Cancellation or timeout returns Fault. It is the only branch of this catch that
                // leaves metric.Error unset.
                if (ex is OperationCanceledException)
                {
                    LogSink.LogError(operation, "Operation canceled or timeout expired.");
                    return ExecutionStatus.Fault;
                }
                else if (ex.Data.Contains("RemoteMessage"))
                {
                    LogSink.LogError(operation, "Unhandled exception: " + ex.Data["RemoteMessage"]?.ToString());
                }
                else if (ex is SystemException)
                {
                    LogSink.LogError(operation, "Unhandled exception: " + ex.ToString());
                }
                else
                {
                    LogSink.LogError(operation, ex.Message);
                    LogSink.LogDebug(operation, "Unhandled exception: " + ex.ToString());
                }
                metric.Error = ex;
                return ExecutionStatus.Error;
            }
            finally
            {
                // Runs on every path, including rethrows. It removes the handler, clears
                // CurrentLogScope so later nested scripts do not nest under a finished operation,
                // and releases the scope reference.
                if (bmContext.Agent != null)
                {
                    bmContext.Agent.ServiceRequested -= ServiceRequested;
                }
                bmContext.CurrentLogScope = null;
                currentLogScope.Release();
            }
        }
        finally
        {
            // Written whatever happened inside, including an early Fault return or a thrown
            // failure.
            EventMetric.Write(metric);
        }
    }
    /// <summary>
    /// Variables passed in for a nested script win. Otherwise the variable is resolved by cascading
    /// from the current context with this execution's build, release and pipeline stage, and the
    /// start data's deployment variables are included.
    /// </summary>
    private Task<IRuntimeVariable> TryGetGlobalVariableInternalAsync(RuntimeVariableName variableName, IExecuterContext context)
    {
        if (this.nestedVariables != null)
        {
            var nestedVar = this.nestedVariables.GetValueOrDefault(variableName);
            if (nestedVar != null)
                return Task.FromResult(nestedVar);
        }

        var variableContext = new SimpleBuildMasterContext(((BuildMasterExecutionContext)context.ExternalContext), this.Execution.Build_Id, this.Execution.Release_Id, null, this.Execution.PipelineStage_Name);
        return Task.FromResult<IRuntimeVariable>(BuildMasterVariable.GetCascadedVariable(variableName.Name, variableContext, true, this.esd.DeploymentVariables, true));
    }

    /// <summary>
    /// Temp-directory cleanup errors are swallowed so that agents are still disposed. Each dispose
    /// is wrapped on its own so one failure does not stop the rest.
    /// </summary>
    private async Task ExecutionCompleteAsync()
    {
        try
        {
            await this.CleanTempDirectoriesAsync();
        }
        catch
        {

        }

        foreach (var s in this.servers.Values)
        {
            try
            {
                s.Agent?.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// Polling interval grows with time already waited. Under 1 minute it is 5 s, under 5 minutes
    /// 30 s, under 1 hour 1 minute, and after that 5 minutes. For example, 3 minutes in gives a 30
    /// s wait.
    /// </summary>
    private static Task DynamicDelayAsync(DateTime startTime, CancellationToken cancellationToken)
    {
        // Throws at once if cancellation was already requested. The delay itself also ends early
        // with an exception on cancellation.
        cancellationToken.ThrowIfCancellationRequested();

        var current = DateTime.UtcNow.Subtract(startTime);
        TimeSpan delay;

        if (current < new TimeSpan(0, 1, 0))
        {
            delay = new TimeSpan(0, 0, 5);
        }
        else if (current < new TimeSpan(0, 5, 0))
        {
            delay = new TimeSpan(0, 0, 30);
        }
        else if (current < new TimeSpan(1, 0, 0))
        {
            delay = new TimeSpan(0, 1, 0);
        }
        else
        {
            delay = new TimeSpan(0, 5, 0);
        }

        return Task.Delay(delay, cancellationToken);
    }
    /// <summary>
    /// Returns silently for a null or unrestricted server. A restricted server needs an environment
    /// in context that appears among its associations. The caller wraps these exceptions as
    /// execution failures.
    /// </summary>
    private void ThrowIfServerIsRestricted(ServerInfo server, int? environmentId)
    {
        if (server?.IsEnvironmentRestricted != true)
            return;

        if (environmentId == null)
            throw new InvalidOperationException("BuildMaster is configured to enforce server restrictions, " + server.ServerName + " is marked as restricted, and there is no environment in context. Ensure there is a valid environment specified in all targets in this pipeline stage.");

        var associations = this.esd.ServerEnvironments[server.ServerId];

        if (!associations.Any((association) => association.Environment_Id == environmentId))
        {
            var environmentName = this.esd.EnvironmentNames.GetValueOrDefault(environmentId.Value);

            throw new InvalidOperationException(
                $"BuildMaster is configured to enforce server restrictions and the {server.ServerName} server is " +
                $"marked as restricted, therefore it cannot be a target of deployment in the context of the {environmentName} environment. " +
                $"To resolve this error, either the failed action must target a different server " +
                $"other than {server.ServerName}, the {server.ServerName} server must be associated with the {environmentName} " +
                $"environment, or the BuildMaster \"EnforceServerRestrictions\" configuration setting must be set to \"false\" on the All Settings page."
            );
        }
    }

    /// <summary>
    /// Every log scope the engine creates is a ScopedLogger bound to this host.
    /// </summary>
    ActiveNamedScope IExecutionHostEnvironment.CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent)
    {
        return new ScopedLogger(this, current, parent);
    }
    IVariableEvaluationContext IExecutionHostEnvironment.GetVariableEvaluationContext(IExecuterContext context)
    {
        return new ExecutionVariableEvaluationContext(((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context));
    }

    /// <summary>
    /// Loads the template file for this application from the raft, compiles the whole file and
    /// returns the template named by the last part of the name. It fails if the item is missing,
    /// the file does not compile, or the template is not in it.
    /// </summary>
    async Task<NamedTemplate> IHasNamespacedTemplates.TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context)
    {
        var item = await Privobex.BuildMaster.Rafts.RaftItems.GetItemAsync(RaftItemType.Template, (ApplicationId)this.ApplicationId, templateName.FullName).ConfigureAwait(false);
        if (!item.Exists)
            throw new ExecutionFailureException($"Module \"{templateName}\" not found in raft: {item.Error}");

        using var stream = item.Item.OpenRead();
        var output = Compiler.Compile(stream);
        if (output.Script == null)
            throw new ExecutionFailureException(true, $"Error processing module \"{templateName}\": " + string.Join(Environment.NewLine, output.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));

        return output.Script.Templates.GetValueOrDefault(templateName.Name) ?? throw new ExecutionFailureException($"Module \"{templateName}\" not found in OtterScript file!");
    }
    /// <summary>
    /// An unqualified name is wrapped in a QualifiedName and resolved the same way.
    /// </summary>
    Task<NamedTemplate> IExecutionHostEnvironment.TryGetGlobalTemplateAsync(string templateName, IExecuterContext context)
    {
        return ((IHasNamespacedTemplates)this).TryGetGlobalTemplateAsync(new QualifiedName(templateName), context);
    }

    /// <summary>
    /// The database queues this execution on the named lock and returns its position. A null or 1
    /// counts as acquired at once. A higher number polls with growing delays until TryAcquire
    /// succeeds.
    /// </summary>
    async Task IGlobalLockProvider.AcquireLockAsync(string lockName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(lockName))
        {
            throw new ArgumentNullException(nameof(lockName));
        }

        int sequence = await DB.ExclusiveLocks_EnterLockAsync(lockName, this.ExecutionId).ConfigureAwait(false) ?? 0;

        if (sequence > 1)
        {
            try
            {
                var startTime = DateTime.UtcNow;

                bool acquired;
                do
                {
                    await DynamicDelayAsync(startTime, cancellationToken).ConfigureAwait(false);

                    acquired = await DB.ExclusiveLocks_TryAcquireLockAsync(lockName, sequence).ConfigureAwait(false) ?? false;
                }
                while (!acquired);
            }
            catch
            {
                try
                {
                    await DB.ExclusiveLocks_ReleaseLockAsync(lockName, sequence);
                }
                catch { }

                throw;
            }
        }

        // Recorded only once the lock is held, so ReleaseLock ignores names that were never
        // acquired.
        this.acquiredGlobalLocks[lockName] = sequence;
    }
    void IGlobalLockProvider.ReleaseLock(string lockName)
    {
        if (string.IsNullOrEmpty(lockName))
        {
            return;
        }

        // Removing first means a second release of the same name is a no-op.
        if (this.acquiredGlobalLocks.TryRemove(lockName, out var sequence))
        {
            DB.ExclusiveLocks_ReleaseLock(lockName, sequence);
        }
    }

    OperationProgress INestedExecution.GetProgress()
    {
        // Returns null when the executer reports no current operation status.
        var status = ActiveExecution.GetOperationStatus(this.GetStatus());
        if (status != null)
        {
            return new OperationProgress(status.PercentComplete, status.StatementMessage);
        }
        else
        {
            return null;
        }
    }
    void INestedExecution.SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables)
    {
        this.nestedVariables = variables;
    }

    /// <summary>
    /// Applies only to blocks whose parent is an execution directive requesting isolation or
    /// credentials. Null means the context is left unchanged.
    /// </summary>
    Task<object> IExtendedContextSetter.GetExternalContextAsync(ScopedStatementBlock block, IExecuterContext currentContext)
    {
        if (block.Parent is ExecutionDirectiveStatement directive)
        {
            var isolation = directive.Isolation();
            var credentials = directive.Credentials();

            if (isolation || !string.IsNullOrEmpty(credentials))
            {
                var current = (BuildMasterExecutionContext)currentContext.ExternalContext;
                // The cast requires the context's agent to be a BuildMasterAgent.
                var bmAgent = (BuildMasterAgent)current.Agent;

                if (isolation && !bmAgent.SupportsIsolation)
                {
                    currentContext.LogScope.Log(Privobex.ExecutionEngine.LogLevel.Warning, "The server in context (\"" + current.ServerName + "\") is using an agent that does not support isolated execution (i.e. the \"isolation\" execution directive). To use this feature, you will need to upgrade/install the Privobex Agent (version 44+). Go to the Servers page to learn more.");
                }

                if (!string.IsNullOrEmpty(credentials) && !bmAgent.SupportsImpersonation)
                {
                    currentContext.LogScope.Log(Privobex.ExecutionEngine.LogLevel.Warning, "The server in context (\"" + current.ServerName + "\") is using an agent that does not support running as a different user (i.e. the \"credentials\" execution directive). To use this feature, you will need to upgrade/install the Privobex Agent (version 44+). Go to the Servers page to learn more.");
                }

                // Unsupported features only produce warnings. When the agent supports neither
                // feature, the block runs in the unchanged context.
                if (!bmAgent.SupportsIsolation && !bmAgent.SupportsImpersonation)
                {
                    return Task.FromResult((object)null);
                }

                UsernamePasswordCredentials credentialsOb = null;
                if (!string.IsNullOrEmpty(credentials))
                {
                    // The credential name must resolve to username and password credentials. Any
                    // other type or an unknown name fails the block.
                    credentialsOb = SecureCredentials.TryCreate(credentials, current) as UsernamePasswordCredentials;
                    if (credentialsOb == null)
                    {
                        throw new ExecutionFailureException("Username & Password credentials \"" + credentials + "\" not found.");
                    }
                }

                // Both requested settings are passed on even if the agent supports only one of
                // them.
                var nestedAgent = bmAgent.GetNestedAgent(isolation, credentialsOb?.UserName, credentialsOb?.Password);
                return Task.FromResult((object)current.WithAgent(nestedAgent));
            }
        }

        return Task.FromResult((object)null);
    }

    OperationProgress INestedOtterScript.GetProgress()
    {
        var status = ActiveExecution.GetOperationStatus(this.GetStatus());
        if (status != null)
        {
            return new OperationProgress(status.PercentComplete, status.StatementMessage);
        }
        else
        {
            return null;
        }
    }
    void INestedOtterScript.SetAdditionalVariables(IReadOnlyDictionary<RuntimeVariableName, IRuntimeVariable> variables)
    {
        this.nestedVariables = variables;
    }
    Task<ExecutionStatus> INestedOtterScript.ExecuteAsync(CancellationToken cancellationToken)
    {
        // Runs through the shared ExecuteAsync, so nested rules apply.
        return this.ExecuteAsync();
    }

    /// <summary>
    /// The stopwatch starts when ExecuteActionAsync creates the metric. Duration and EndTime are
    /// computed when read, so they measure up to EventMetric.Write.
    /// </summary>
    [EventMetric("Privobex", "Plans", "Operation")]
    private sealed class OtterScriptOperationEventMetric(string name)
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        [EventMetricValue("StartTime", SummaryFunction.Info, Caption = "Start Time")]
        public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
        [EventMetricValue("Name", SummaryFunction.Info)]
        public string Name { get; } = name;
        [EventMetricValue("EndTime", SummaryFunction.Info, Caption = "End Time")]
        public DateTimeOffset EndTime => this.StartTime + this.Duration;
        [EventMetricValue("Duration", SummaryFunction.Count, "ms")]
        public TimeSpan Duration => this.stopwatch.Elapsed;
        [EventMetricValue("Error", SummaryFunction.Info)]
        public Exception Error { get; set; }
    }
}
