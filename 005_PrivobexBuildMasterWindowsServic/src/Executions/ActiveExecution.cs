/*
 * Turns a queued execution record into a runnable ActiveExecution. CreateAsync switches on the
 * one-letter execution mode and loads the matching detail row. It then returns either a script
 * executer wrapped in ActiveOtterScriptExecution or a mode-specific subclass. Setup failures found
 * before anything runs become a CompletedExecution; when executed, it writes its messages to a new
 * log scope and completes the execution with its status code. For pipeline work the compiled
 * script is wrapped in generated statements that set or iterate server context, run targets in
 * ordered parallel groups, or hook pipeline events. Deployment variables are gathered from
 * pipeline constants, the database and promotion XML. The static GetOperationStatus helpers turn
 * an executer's current statement into readable progress text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Base type for one execution being run by the service. Subclasses supply the description,
    /// status, cancellation and the asynchronous run itself. Instances come only from CreateAsync
    /// in this type. Dispose follows the standard pattern with an empty virtual Dispose(bool) that
    /// subclasses may override to release their own resources.
    /// </summary>
    internal abstract class ActiveExecution : IDisposable
    {
        /// <summary>
        /// One lazily created item source shared by every factory call. Each use acquires a handle
        /// in a using block, so the handle is released on every path, including the early
        /// FailedExecution returns inside those blocks.
        /// </summary>
        private static readonly LazyCached<RaftItemSource> raftItemSource = new(() => new RaftItemSource(true));

        /// <summary>
        /// Raised through OnMessageLogged; subscribers receive this instance as the sender.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public abstract string Description { get; }

        /// <summary>
        /// Failures are split by kind. A null record throws ArgumentNullException, and an unknown
        /// mode code throws NotSupportedException. A missing detail row throws
        /// InvalidOperationException. Problems with the content (cancellation, bad pipeline, stage,
        /// target or script, compile errors) return a CompletedExecution instead, so the failure is
        /// logged against the execution id rather than thrown to the caller.
        /// </summary>
        public static async Task<ActiveExecution> CreateAsync(Executions_Extended exec)
        {
            ArgumentNullException.ThrowIfNull(exec, nameof(exec));

            // Modes "D" and "M" only need a synchronous lookup, so their local functions are not
            // awaited. Every other mode loads data asynchronously. Each local function captures
            // exec and re-reads its detail row by Execution_Id.
            return exec.ExecutionMode_Code switch
            {
                "B" => await deployTarget(),
                "D" => changeScript(),
                "M" => manual(),
                "T" => await buildTriggerAsync(),
                "E" => await eventListenerAsync(),
                "R" => await retentionPolicyAsync(),
                "S" => await pipelineStageAsync(),
                "H" => await adHocAsync(),
                "P" => await buildCompletionAsync(),
                _ => throw new NotSupportedException("Invalid execution mode.")
            };

            // Runs a single target of a pipeline stage. It loads the target execution row,
            // resolves pipeline, stage, target and script in that order, and compiles the script.
            // It wraps the script in server or role context according to the target's settings,
            // then builds an executer with roles, environments and deployment variables.
            async Task<ActiveExecution> deployTarget()
            {
                var buildExec = await DB.Builds_GetPipelineStageTargetExecutionAsync(exec.Execution_Id).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build execution.");

                // A canceled row is turned into a failed execution before any pipeline or script
                // is loaded.
                if (buildExec.CanceledOn_Date != null)
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) was canceled before the execution started.");

                // TryParse yields null when the application id and pipeline name do not form a
                // valid item id; that case is reported as a failure rather than thrown.
                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, buildExec.Application_Id, buildExec.Pipeline_Name);
                if (pipelineId == null)
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline name.");

                var pipelineLoader = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                // The property pattern fails both when the loader is null and when it holds no
                // Pipeline; on success it binds the pipeline for the rest of the method.
                if (pipelineLoader is not { Pipeline: { } pipeline })
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline.");

                // Stage names are matched ignoring case, and the first match wins if several
                // stages differ only by case.
                var stage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, buildExec.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
                if (stage == null)
                    return FailedExecution(buildExec, $"Pipeline \"{pipeline.Name}\" for execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a pipeline stage \"{buildExec.PipelineStage_Name}\".");

                // The target is chosen by the zero-based index stored on the execution row;
                // ResolveTarget returns null when that index is missing or past the end of the
                // stage's target list.
                var target = ResolveTarget(stage, buildExec);
                if (target == null)
                    return FailedExecution(buildExec, $"Could not find a target matching the execution of the \"{buildExec.Plan_Name}\" OtterScript to the \"{buildExec.Environment_Name}\" environment in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\", execution target index \"{buildExec.PipelineStageTarget_Index?.ToString() ?? "(null)"}\".");
                if (buildExec.Plan_Name == null)
                    return FailedExecution(buildExec, $"Pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target #{stage.Targets.IndexOf(target) + 1} (environment \"{target.EnvironmentName}\").");

                ScopedStatementBlock otterScript;

                using (var source = raftItemSource.Acquire())
                {
                    // The script is looked up first as an item of type OtterScript. Only when none
                    // exists does the else branch try a plain Script item of the same name, which
                    // goes through CompileOtterScript.
                    var scriptItem = await source.Value.GetItemAsync(RaftItemType.OtterScript, (ApplicationId)buildExec.Application_Id, buildExec.Plan_Name).ConfigureAwait(false);

                    if (scriptItem.Exists)
                    {
                        using var reader = scriptItem.Item.OpenRead();
                        var result = Compiler.Compile(reader);
                        // A null Script means compilation failed. Errors at Error level or above
                        // are joined one per line under the message, and warnings are left out.
                        if (result?.Script == null)
                            return FailedExecution(buildExec, $"Error processing OtterScript \"{scriptItem.Name}\" specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\".{Environment.NewLine}Reason(s):{Environment.NewLine}{string.Join(Environment.NewLine, result?.Errors.Where(e => e.Level >= ScriptErrorLevel.Error))}");

                        otterScript = result.Script;
                    }
                    else
                    {
                        // This fallback path does not await with ConfigureAwait(false), unlike the
                        // first lookup.
                        var ironOtterScript = await source.Value.GetItemAsync(RaftItemType.Script, (ApplicationId)buildExec.Application_Id, buildExec.Plan_Name);

                        if (!ironOtterScript.Exists)
                        {
                            return FailedExecution(buildExec, $"Could not find \"{buildExec.Plan_Name}\" script specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\".");
                        }

                        (otterScript, string errorMessage) = CompileOtterScript(ironOtterScript);
                        // CompileOtterScript returns a null script exactly when it also returns an
                        // error message, so that message becomes the failure text.
                        if (otterScript is null)
                        {
                            return FailedExecution(buildExec, errorMessage);
                        }
                    }
                }

                // For parallel targets that reach several servers, the body is marked asynchronous
                // before the server-context wrappers below are added around it. The directive
                // therefore ends up inside each server iteration, so each server's copy of the
                // body is run as a background operation.
                if (target.TargetServerExecutionMode == TargetExecutionMode.Parallel)
                {
                    if (target.DefaultServerContext == DefaultTargetServerContext.AllActiveServersInEnvironment || target.DefaultServerContext == DefaultTargetServerContext.AllActiveServersWithRole || target.DefaultServerContext == DefaultTargetServerContext.SpecificServersByName)
                    {
                        // wrap with async
                        otterScript = new ScopedStatementBlock([new ExecutionDirectiveStatement(otterScript, new ExecutionDirective { Asynchronous = true })]);
                    }
                }

                // A server context whose numeric value is -1 is handled as having no explicit
                // target. The script is bound to the first server whose agent configuration
                // deserializes as a LocalAgent, and a log statement naming that server is placed
                // before it. With no such server the execution fails.
                if ((int)target.DefaultServerContext == -1)
                {
                    // Every server row is loaded and its agent configuration is test-deserialized,
                    // so the first match in the returned order is chosen.
                    var localServer = DB.Servers_GetServers().FirstOrDefault(s => Persistence.TryDeserializeFromPersistedObjectXml(s.Agent_Configuration, out LocalAgent _));
                    if (localServer == null)
                        return FailedExecution(buildExec, $"Pipeline stage \"{stage.Name}\" target #{stage.Targets.IndexOf(target)} does not specify a target and there is no local server.");

                    otterScript = new ScopedStatementBlock([
                        new LogStatement(
                            Privobex.ExecutionEngine.LogLevel.Information,
                            $"Pipeline stage \"{stage.Name}\" target #{stage.Targets.IndexOf(target)} "
                            + $"does not specify a target, so the \"{localServer.Server_Name}\" will be used. We recommend changing the targeting for this pipeline stage to explicitly deploy to {localServer.Server_Name}, "
                            + "use a role, etc."),
                        new SetContextStatement("server", localServer.Server_Name, otterScript)
                    ]);
                }
                else if (target.DefaultServerContext == DefaultTargetServerContext.AllActiveServersWithRole)
                {
                    // One context iteration is built per matching role that has active servers in
                    // the build's environment. Roles with no active servers there add nothing.
                    var children = new List<Statement>(target.ServerRoleNames.Count);

                    // Role names may contain variable expressions. They are evaluated before the
                    // database lookup, and names that evaluate to empty are dropped.
                    var evaluatedServerRoleNames = await evaluateStringListAsync(target.ServerRoleNames);

                    using (var db = new DB.Context())
                    {
                        // Roles are matched to the evaluated names ignoring case and reduced to
                        // id/name pairs before the per-role server searches run.
                        foreach (var role in db.ServerRoles_GetServerRoles().Where(r => evaluatedServerRoleNames.Contains(r.ServerRole_Name, StringComparer.OrdinalIgnoreCase)).Select(r => new KeyValuePair<int, string>(r.ServerRole_Id, r.ServerRole_Name)).ToList())
                        {
                            // Only active servers that hold this role and belong to the build's
                            // environment are kept.
                            var serverNames = db.Servers_SearchServers(role.Key, buildExec.Environment_Id).Servers.Where(s => s.Active_Indicator).Select(s => s.Server_Name).ToList();
                            if (serverNames.Count > 0)
                                children.Add(new ContextIterationStatement("server", $"@({string.Join(",", serverNames)})", new ScopedStatementBlock([new SetContextStatement("role", role.Value, otterScript)])));
                        }
                    }

                    // When no role produced any servers, the script keeps its earlier form without
                    // a role or server iteration wrapper.
                    if (children.Count > 0)
                    {
                        otterScript = new ScopedStatementBlock(children);
                    }
                }
                else if (target.DefaultServerContext == DefaultTargetServerContext.ServerPool)
                {
                    // The pool target acquires one server for one role, so any other role count
                    // fails before a script is built.
                    if (target.ServerRoleNames.Count != 1)
                        return FailedExecution(buildExec, $"When using a Server Pool deployment target, there must be exactly one server role specified.");

                    // The generated Acquire-Server action takes the single role and maps its
                    // ServerName output to the scalar $AcquiredServerName. The following
                    // SetContextStatement then runs the body on that server. Statement order
                    // matters here: the variable must be set before the context statement reads
                    // it.
                    otterScript = new ScopedStatementBlock([
                        new ActionStatement(
                        actionName: "Acquire-Server",
                        arguments: new Dictionary<string, string> {
                            ["Role"] = target.ServerRoleNames[0]
                        },
                        forEachItem: null,
                        namedReturn: new Dictionary<string, RuntimeVariableName>
                        {
                            ["ServerName"] = new("AcquiredServerName", RuntimeValueType.Scalar)
                        }),
                        new SetContextStatement("server", "$AcquiredServerName", otterScript)
                    ]);
                }
                else if (target.DefaultServerContext == DefaultTargetServerContext.SpecificServersByName)
                {
                    // Server names are joined into the vector literal exactly as stored and are
                    // not evaluated first, unlike role names.
                    if (target.ServerNames.Count == 0)
                        return FailedExecution(buildExec, $"Server targeting was specified as \"Specific servers by name\", but no servers were specified.");

                    otterScript = new ScopedStatementBlock([new ContextIterationStatement("server", $"@({string.Join(",", target.ServerNames)})", otterScript)]);
                }
                else if (target.DefaultServerContext == DefaultTargetServerContext.AllActiveServersInEnvironment)
                {
                    // Only active servers of the build's environment are iterated; an environment
                    // with none fails the execution instead of running the body with no server.
                    var servers = DB.Environments_GetEnvironment(buildExec.Environment_Id).Servers.Where(s => s.Active_Indicator).ToList();
                    if (servers.Count == 0)
                        return FailedExecution(buildExec, $"No active servers were found in the target environment ({buildExec.Environment_Name}).");

                    otterScript = new ScopedStatementBlock(new Statement[]
                    {
                        new ContextIterationStatement(
                            contextType: "server",
                            source: $"@({string.Join(",", servers.Select(s => s.Server_Name))})",
                            children: otterScript)
                    });
                }

                // The executer receives server roles, environment names, the server-to-environment
                // lookup and the merged deployment variables; see
                // CreatePipelineStageTargetExecuterAsync.
                var planExec = await CreatePipelineStageTargetExecuterAsync(pipeline, buildExec, otterScript);
                return new ActiveOtterScriptExecution(planExec, $"Executing {buildExec.Application_Name} → {buildExec.PipelineStage_Name}::{buildExec.Plan_Name ?? "Importer"} deployment");

                // Evaluates each entry as a processed string in a context built from the build's
                // application group, application, release and build ids, leaving the other slots
                // null. Empty results are skipped. For example, ["$Role", "web"] where $Role
                // evaluates to "" yields ["web"]. An empty input returns an empty array without
                // building a context.
                async ValueTask<IReadOnlyList<string>> evaluateStringListAsync(ICollection<string> items)
                {
                    if (items.Count > 0)
                    {
                        var varContext = new BuildMasterVariableEvaluationContext(
                            new SimpleBuildMasterContext(buildExec.ApplicationGroup_Id, buildExec.Application_Id, null, null, null, null, null, buildExec.Release_Id, buildExec.Build_Id),
                            null);

                        var results = new List<string>(items.Count);
                        foreach (var item in items)
                        {
                            var value = (await ProcessedString.Parse(item).EvaluateValueAsync(varContext)).AsString();
                            if (!string.IsNullOrEmpty(value))
                                results.Add(value);
                        }

                        return results;
                    }

                    return Array.Empty<string>();
                }
            }

            // Change-script mode only needs its detail row; the whole run is delegated to
            // ActiveChangeScriptExecution.
            ActiveExecution changeScript()
            {
                var scriptExec = DB.DatabaseChangeScripts_GetExecution(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding database change script execution.");

                return new ActiveChangeScriptExecution(scriptExec);
            }

            // Manual mode likewise delegates to ActiveGeneralExecution once its row is found.
            ActiveExecution manual()
            {
                var manualExec = DB.Executions_GetManualExecution(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding manual execution.");

                return new ActiveGeneralExecution(manualExec);
            }

            // Runs a repository monitor trigger. With no script name it generates a build-creation
            // action, otherwise it compiles the named script. Either way the script may be pinned
            // to the trigger's server, and it runs with the execution's deployment variables.
            async Task<ActiveExecution> buildTriggerAsync()
            {
                var triggerExec = await DB.Executions_GetBuildTriggerExecutionAsync(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build trigger execution.");

                ScopedStatementBlock otterScript;

                // The generated path needs an application, because the Create-Build action is
                // given the application name. A globally scoped trigger with no script name
                // therefore fails.
                if (string.IsNullOrWhiteSpace(triggerExec.Plan_Name))
                {
                    if (triggerExec.Application_Id == null)
                        return FailedExecution(triggerExec, $"OtterScript script name must be specified for globally-scoped \"{triggerExec.RepositoryMonitor_Name}\" hook to execute.");

                    // Create-Build is told to wait and receives "%BuildTriggerVariables", the map
                    // variable that is added further down only on this same path.
                    otterScript = new ScopedStatementBlock(
                    [
                        new ActionStatement(
                            actionName: new QualifiedName("Create-Build", "BuildMaster"),
                            arguments: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["Application"] = triggerExec.Application_Name,
                                ["ReleaseNumber"] = AH.CoalesceString(triggerExec.ReleaseNumberFilter_Text, "all"),
                                ["Wait"] = "true",
                                ["Variables"] = "%BuildTriggerVariables"
                            },
                            forEachItem: null,
                            namedReturn: null)
                    ]);
                }
                else
                {
                    using (var source = raftItemSource.Acquire())
                    {
                        // On this path the script must exist as an item of type OtterScript; there
                        // is no fallback to a plain Script item as in the deploy and ad hoc modes.
                        var scriptItem = await source.Value.GetItemAsync(RaftItemType.OtterScript, (ApplicationId)triggerExec.Application_Id, triggerExec.Plan_Name).ConfigureAwait(false);

                        if (!scriptItem.Exists)
                            return FailedExecution(triggerExec, $"Could not find \"{triggerExec.Plan_Name}\" OtterScript script specified in \"{triggerExec.RepositoryMonitor_Name}\" repository monitor.");

                        ScriptProcessorOutput result;
                        using (var reader = scriptItem.Item.OpenRead())
                            result = Compiler.Compile(reader);

                        // Only errors at Error level or above are listed in the failure message.
                        if (result.Script == null)
                            return FailedExecution(triggerExec, $"Error processing OtterScript \"{scriptItem.Name}\" specified in \"{triggerExec.RepositoryMonitor_Name}\" repository monitor.{Environment.NewLine}Reasons:{Environment.NewLine}{string.Join(Environment.NewLine, result.Errors.Where(e => e.Level >= ScriptErrorLevel.Error))}");

                        otterScript = result.Script;
                    }
                }

                // When the trigger names a server, the script runs inside that server's context;
                // otherwise it runs without a server context set here.
                if (triggerExec.RepositoryMonitor_Id != null)
                {
                    var resourceMonitor = ResourceMonitorModel.Create(triggerExec.RepositoryMonitor_Id.Value);
                    if (resourceMonitor.Trigger.ServerName != null)
                    {
                        otterScript = new ScopedStatementBlock([new SetContextStatement("server", resourceMonitor.Trigger.ServerName, otterScript)]);
                    }
                }

                // Deployment variables recorded for this execution are loaded by its id after the
                // script has been built.
                var variableData = await DB.Variables_GetDeploymentVariablesAsync(exec.Execution_Id);
                var variables = variableData
                    .Select(v => new BuildMasterVariable(v))
                    .ToList();

                if (triggerExec.RepositoryMonitor_Id != null)
                {
                    var resourceMonitor = ResourceMonitorModel.Create(triggerExec.RepositoryMonitor_Id.Value);
                    if (resourceMonitor.Trigger.ServerName != null)
                    {
                        var server = await DB.Servers_GetServerByNameAsync(resourceMonitor.Trigger.ServerName);
                    }
                }

                // On the generated Create-Build path, all loaded variables are gathered into one
                // global map named BuildTriggerVariables, keyed by variable name. The action's
                // Variables argument refers to this map. ToDictionary throws if two loaded
                // variables share a name.
                if (string.IsNullOrWhiteSpace(triggerExec.Plan_Name))
                {
                    variables.Add(new BuildMasterVariable(
                        new(
                            "BuildTriggerVariables",
                            RuntimeValueType.Map
                        ),
                        new RuntimeValue(
                            variables.ToDictionary(v => v.Name.Name, v => v.Value)
                        ),
                        scope: BuildMasterVariableScope.Global,
                        isSensitive: false
                    ));
                }

                // Only deployment variables are passed as start data; no server roles or
                // environment lookups are supplied for trigger runs.
                var script = new PlanExecuter.OtterScriptExecuter(triggerExec, otterScript, new PlanExecuter.ExecuterStartData { DeploymentVariables = variables });
                return new ActiveOtterScriptExecution(script, $"Executing repository monitor {triggerExec.RepositoryMonitor_Name} for {triggerExec.Application_Name}");
            }

            // Runs the script text stored on the event listener execution row against the event
            // occurrence that fired it.
            async Task<ActiveExecution> eventListenerAsync()
            {
                var eventExec = await DB.Executions_GetEventListenerExecutionAsync(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding event listener execution.");

                // Null script bytes are compiled as empty input, and the stream is read-only.
                using var memory = new MemoryStream(eventExec.PlanText_Bytes ?? [], false);

                var result = Compiler.Compile(memory);
                if (result.Script == null)
                    return FailedExecution(eventExec, "Error processing plan specified in event listener." + Environment.NewLine + "Reasons:" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));

                // The row must carry an event occurrence id; calling Value on a null id throws
                // InvalidOperationException.
                var planExec = await CreateEventListenerExecuterAsync(exec.Execution_Id, eventExec.EventOccurrence_Id!.Value, result.Script);
                return new ActiveOtterScriptExecution(planExec, "Executing event listener...");
            }

            // A missing execution row or a missing retention policy both throw, because neither
            // leaves a script to report a failure against. Otherwise
            // ActiveRetentionPolicyExecution receives both rows.
            async Task<ActiveExecution> retentionPolicyAsync()
            {
                using var db = new DB.Context();

                var retentionPolicyExecution = await db.Executions_GetRetentionPolicyExecutionAsync(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding retention policy execution.");

                var retentionPolicy = await db.RetentionPolicies_GetRetentionPolicyAsync(retentionPolicyExecution.RetentionPolicy_Id);
                if (retentionPolicy == null)
                    throw new InvalidOperationException($"Retention policy execution {exec.Execution_Id} has an invalid retention policy (ID={retentionPolicyExecution.RetentionPolicy_Id}).");

                return new ActiveRetentionPolicyExecution(retentionPolicyExecution, retentionPolicy);
            }

            // Runs a whole pipeline stage: every target plus the stage's event listeners.
            // CreatePipelineStageExecuter reports its problems to a ProvisionalLogger and returns
            // null. The logger's status code and messages then become the failed execution.
            async Task<ActiveExecution> pipelineStageAsync()
            {
                using var db = new DB.Context();

                var deploymentExec = await db.Executions_GetPipelineStageDeploymentExecutionAsync(exec.Execution_Id)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding pipeline stage deployment execution.");

                // A build without a pipeline name fails before parsing is attempted.
                if (deploymentExec.Pipeline_Name == null)
                    return FailedExecution(deploymentExec, $"Build {deploymentExec.Build_Number} has no pipeline defined.");

                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, deploymentExec.Application_Id, deploymentExec.Pipeline_Name);
                if (pipelineId == null)
                    return FailedExecution(deploymentExec, $"Execution {deploymentExec.Execution_Id} (release {deploymentExec.Release_Number}) does not have a valid pipeline name.");

                var pipelineLoader = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                if (pipelineLoader is not { Pipeline: { } pipeline })
                    return FailedExecution(deploymentExec, $"Build {deploymentExec.Build_Number} refers to an invalid pipeline (ID={deploymentExec.Pipeline_Name}).");

                var attachedLogger = new ProvisionalLogger();
                var planExec = CreatePipelineStageExecuter(deploymentExec, pipeline, attachedLogger);
                if (planExec == null)
                    return FailedExecution(deploymentExec.Execution_Id, attachedLogger);

                return new ActiveOtterScriptExecution(planExec, $"Executing {deploymentExec.Application_Name} → {deploymentExec.PipelineStage_Name}");
            }

            // Runs a single named script for a build on the build's own server. The two-step
            // script lookup matches deploy-target mode but uses Script_Name.
            // CreateAdHocBuildExecuterAsync then pins the script to that server.
            async Task<ActiveExecution> adHocAsync()
            {
                var buildExec = await DB.Builds_GetBuildExecutionAsync(exec.Execution_Id).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build execution.");

                if (buildExec.CanceledOn_Date != null)
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) was canceled before the execution started.");

                ScopedStatementBlock otterScript;

                using (var source = raftItemSource.Acquire())
                {
                    var scriptItem = await source.Value.GetItemAsync(RaftItemType.OtterScript, (ApplicationId)buildExec.Application_Id, buildExec.Script_Name).ConfigureAwait(false);

                    if (scriptItem.Exists)
                    {
                        using var reader = scriptItem.Item.OpenRead();
                        var result = Compiler.Compile(reader);
                        if (result?.Script == null)
                            return FailedExecution(buildExec, $"Error processing OtterScript \"{scriptItem.Name}\".{Environment.NewLine}Reason(s):{Environment.NewLine}{string.Join(Environment.NewLine, result?.Errors.Where(e => e.Level >= ScriptErrorLevel.Error))}");

                        otterScript = result.Script;
                    }
                    else
                    {
                        var ironOtterScript = await source.Value.GetItemAsync(RaftItemType.Script, (ApplicationId)buildExec.Application_Id, buildExec.Script_Name);

                        if (!ironOtterScript.Exists)
                        {
                            return FailedExecution(buildExec, $"Could not find \"{buildExec.Script_Name}\" script.");
                        }

                        (otterScript, string errorMessage) = CompileOtterScript(ironOtterScript);
                        if (otterScript is null)
                        {
                            return FailedExecution(buildExec, errorMessage);
                        }
                    }
                }

                var planExec = await CreateAdHocBuildExecuterAsync(buildExec, otterScript);
                return new ActiveOtterScriptExecution(planExec, $"Executing {buildExec.Application_Name} → {buildExec.Script_Name} deployment");
            }

            // Runs pipeline completion or rejection listeners for a build. The pipeline is loaded
            // the same way as in stage mode, and the listener statements are chosen by the build
            // status in CreateBuildCompletionExecuter.
            async Task<ActiveExecution> buildCompletionAsync()
            {
                var buildExec = await DB.Builds_GetBuildCompletionExecutionAsync(exec.Execution_Id).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build execution.");

                if (buildExec.CanceledOn_Date != null)
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) was canceled before the execution started.");


                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, buildExec.Application_Id, buildExec.Pipeline_Name);
                if (pipelineId == null)
                    return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline name.");

                var pipelineLoader = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                if (pipelineLoader is not { Pipeline: { } pipeline })
                    return FailedExecution(buildExec, $"Build {buildExec.Build_Number} refers to an invalid pipeline (ID={buildExec.Pipeline_Name}).");

                var attachedLogger = new ProvisionalLogger();
                var planExec = CreateBuildCompletionExecuter(buildExec, pipeline, attachedLogger);
                if (planExec == null)
                    return FailedExecution(buildExec.Execution_Id, attachedLogger);

                return new ActiveOtterScriptExecution(planExec, $"Executing {buildExec.Build_Number} completion events");
            }
        }

        /// <summary>
        /// Subclasses report progress through this status object; CompletedExecution returns one
        /// holding null.
        /// </summary>
        public abstract ActiveExecutionStatus GetStatus();
        public abstract void Cancel();
        public abstract Task ExecuteAsync();

        /// <summary>
        /// Standard dispose pattern: subclass cleanup goes in Dispose(bool), and finalization is
        /// suppressed even though this base declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// A null argument throws; with no subscribers the call does nothing.
        /// </summary>
        protected virtual void OnMessageLogged(LogMessageEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e, nameof(e));
            MessageLogged?.Invoke(this, e);
        }

        /// <summary>
        /// Converts executer thread state into display status, recursing through background threads
        /// so nested parallel work gets its own entries. Short and long descriptions are rendered
        /// to HTML and stay null when the current statement type has no description.
        /// </summary>
        public static OperationStatus GetOperationStatus(ExecuterThreadStatus s)
        {
            var description = GetStatementDescription(s.CurrentStatement);

            return new OperationStatus(
                description?.ShortDescription?.ToHtml(),
                description?.LongDescription?.ToHtml(),
                s.PercentComplete,
                s.BackgroundThreads.Select(GetOperationStatus),
                s.CurrentStatementProgress,
                s.AsyncTitle
            );
        }

        /// <summary>
        /// Dispatches on the statement's runtime type to the matching overload. Statement types not
        /// listed return null, so their status shows no description text.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(Statement statement)
        {
            return statement switch
            {
                ActionStatement actionStatement => GetStatementDescription(actionStatement),
                AssignVariableStatement assignVariableStatement => GetStatementDescription(assignVariableStatement),
                AwaitStatement awaitStatement => GetStatementDescription(awaitStatement),
                ExecutionDirectiveStatement executionDirectiveStatement => GetStatementDescription(executionDirectiveStatement),
                IterationBlockStatement iterationBlockStatement => GetStatementDescription(iterationBlockStatement),
                LogStatement logStatement => GetStatementDescription(logStatement),
                PredicateStatement predicateStatement => GetStatementDescription(predicateStatement),
                SetContextStatement setContextStatement => GetStatementDescription(setContextStatement),
                ContextIterationStatement contextIterationStatement => GetStatementDescription(contextIterationStatement),
                _ => null
            };
        }
        /// <summary>
        /// Description comes from the extension operation registered under the action's namespace
        /// and name. Any exception during lookup or description falls back to the action name's
        /// text.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ActionStatement statement)
        {
            try
            {
                return Privobex.Extensibility.Operations.Operation.GetDescription(
                    ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name),
                    statement,
                    null
                );
            }
            catch
            {
                return new ExtendedRichDescription(
                    new RichDescription(statement.ActionName.ToString())
                );
            }
        }
        /// <summary>
        /// Shows the target expression and the value being assigned, both highlighted.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(AssignVariableStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Assigning ",
                    new Hilite(statement.TargetExpression),
                    " to ",
                    new Hilite(statement.VariableValue)
                )
            );
        }
        /// <summary>
        /// With a token the long description names it; without one only the general waiting text is
        /// shown.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(AwaitStatement statement)
        {
            if (string.IsNullOrEmpty(statement.Token))
                return new ExtendedRichDescription(
                    new RichDescription("Waiting for background operations")
                );
            else
                return new ExtendedRichDescription(
                    new RichDescription("Waiting for background operations"),
                    new RichDescription("for token ", new Hilite(statement.Token))
                );
        }

        /// <summary>
        /// Shows the context type and the source list it iterates, e.g. server over "@(web1,web2)".
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ContextIterationStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Iterating ",
                    new Hilite(statement.ContextType),
                    " contexts over ",
                    new Hilite(statement.Source)
                )
            );
        }

        /// <summary>
        /// Only exclusive directives with a token get a description. A leading '!' is trimmed for
        /// display and selects the scope text. For example, "!deploy" shows "Waiting for exclusive
        /// token deploy" with "across all executions", while "deploy" shows "in this execution".
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ExecutionDirectiveStatement statement)
        {
            if (!statement.Exclusive || string.IsNullOrEmpty(statement.ExclusiveToken))
                return null;
            else
                return new ExtendedRichDescription(
                    new RichDescription(
                        "Waiting for exclusive token ",
                        new Hilite(statement.ExclusiveToken.TrimStart('!'))
                    ),
                    new RichDescription(
                        statement.ExclusiveToken.StartsWith("!") ? "across all executions" : "in this execution"
                    )
                );
        }

        /// <summary>
        /// Shows the source expression being iterated.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(IterationBlockStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Iterating over ",
                    new Hilite(statement.Source)
                )
            );
        }

        /// <summary>
        /// Shows the log text and its level name.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(LogStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Log ",
                    new Hilite(statement.Text)
                ),
                new RichDescription(
                    "as ",
                    new Hilite(statement.Level.ToString())
                )
            );
        }

        /// <summary>
        /// Shows the predicate's string form after "If".
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(PredicateStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "If ",
                    new Hilite(statement.Predicate.ToString())
                )
            );
        }

        /// <summary>
        /// Shows the context type and the value it is set to.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(SetContextStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Setting ",
                    new Hilite(statement.ContextType),
                    " context to ",
                    new Hilite(statement.ContextValue)
                )
            );
        }

        /// <summary>
        /// Represents an execution that was settled before anything ran. ExecuteAsync only records
        /// the stored messages and completes the execution with the stored status code. The
        /// string-message constructors mark every message as an error with status "E".
        /// </summary>
        private sealed class CompletedExecution : ActiveExecution
        {
            private readonly int executionId;
            private readonly List<IMessage> messages;
            private readonly string statusCode;

            /// <summary>
            /// Each message string becomes an Error-level log entry, and the status code is fixed
            /// to "E".
            /// </summary>
            public CompletedExecution(int executionId, params string[] errorMessages) : this(executionId, "E", errorMessages.Select(m => new LogMessageEventArgs(MessageLevel.Error, m)))
            {
            }
            public CompletedExecution(int executionId, IEnumerable<string> errorMessages) : this(executionId, "E", errorMessages.Select(m => new LogMessageEventArgs(MessageLevel.Error, m)))
            {
            }

            public CompletedExecution(int executionId, string statusCode, IEnumerable<IMessage> messages)
            {
                this.executionId = executionId;
                this.statusCode = statusCode;
                // The messages are copied into a list here, so the deferred Select in the chaining
                // constructors runs once, at construction.
                this.messages = [.. messages];
            }

            public override string Description => $"Execution ({executionId})";

            /// <summary>
            /// Nothing is running, so there is nothing to cancel.
            /// </summary>
            public override void Cancel()
            {
            }
            /// <summary>
            /// A log scope is created for the execution and the messages are written into it. The
            /// finally block completes the execution with the stored status even when scope
            /// creation or writing throws, and the exception still propagates after completion.
            /// </summary>
            public override async Task ExecuteAsync()
            {
                using var db = new DB.Context();

                try
                {
                    int logScopeId = (await db.Executions_CreateLogScopeAsync(executionId, Array.Empty<byte>(), null, DateTime.UtcNow)).Value;
                    BatchLogger.WriteLogMessages(db, executionId, logScopeId, this.messages);
                }
                finally
                {
                    await db.Executions_CompleteExecutionAsync(executionId, this.statusCode);
                }
            }
            /// <summary>
            /// There is no running executer, so the status carries null.
            /// </summary>
            public override ActiveExecutionStatus GetStatus()
            {
                return new ActiveExecutionStatus(null);
            }
        }

        /// <summary>
        /// Presents an event listener execution and its event occurrence as IExecutionData for the
        /// script executer. Application fields come from the occurrence and run state from the
        /// execution row. Release, build, environment and promotion are resolved from the
        /// occurrence's detail values, each by a Lazy that queries the database at most once and
        /// only when first read.
        /// </summary>
        private sealed class EventListenerExecuterData : IExecutionData
        {
            private readonly EventListenerExecutions_Extended exec;
            private readonly EventOccurences_Extended eventOccurence;

            private readonly Lazy<Releases_Slim> release;
            private readonly Lazy<Builds_Extended> build;
            private readonly Lazy<Environments_Extended> environment;
            private readonly Lazy<BuildPromotions_Extended> promotion;

            public EventListenerExecuterData(EventListenerExecutions_Extended exec, EventOccurences_Extended eventOccurence, Dictionary<string, object> details)
            {
                this.exec = exec;
                this.eventOccurence = eventOccurence;

                // The release is looked up only when the Release_Number detail is a string;
                // otherwise release-based properties return null.
                this.release = new Lazy<Releases_Slim>(() =>
                {
                    if (details.TryGetValue("Release_Number", out var releaseNumberObj)
                        && releaseNumberObj is string releaseNumber)
                    {
                        return DB.Releases_GetReleaseSlim(eventOccurence.Application_Id, releaseNumber);
                    }
                    return null;
                });
                // A build needs both a string Build_Number detail and a resolved release, because
                // it is looked up by application, release number and build number.
                this.build = new Lazy<Builds_Extended>(() =>
                {
                    if (details.TryGetValue("Build_Number", out var buildNumberObj)
                        && buildNumberObj is string buildNumber
                        && release.Value != null)
                    {
                        return DB.Builds_GetBuild(eventOccurence.Application_Id, release.Value.Release_Number, buildNumber);
                    }
                    return null;
                });
                // The environment is resolved only when the Environment_Id detail is an int, and
                // the first Environments_Extended row of the result is used.
                this.environment = new Lazy<Environments_Extended>(() =>
                {
                    if (details.TryGetValue("Environment_Id", out var environment_idObj)
                        && environment_idObj is int environment_id)
                    {
                        var env = DB.Environments_GetEnvironment(environment_id);
                        return env.Environments_Extended.FirstOrDefault();
                    }
                    return null;
                });
                // The promotion is resolved only when the Promotion_Id detail is an int.
                this.promotion = new Lazy<BuildPromotions_Extended>(() =>
                {
                    if (details.TryGetValue("Promotion_Id", out var promotion_idObj)
                        && promotion_idObj is int promotion_id)
                    {
                        return DB.Builds_GetPromotion(promotion_id);
                    }
                    return null;
                });

                // The stage name is read eagerly, since it needs no database lookup; it stays null
                // when the detail is missing or not a string.
                if (details.TryGetValue("PipelineStage_Name", out var stageNameObj)
                    && stageNameObj is string stageName)
                {
                    this.PipelineStage_Name = stageName;
                }
            }

            public int? Application_Id => this.eventOccurence.Application_Id;
            public int? ApplicationGroup_Id => this.eventOccurence.ApplicationGroup_Id;
            public string Application_Name => this.eventOccurence.Application_Name;
            public string CanceledBy_User_Name => this.exec.CanceledBy_User_Name;
            public DateTime? CanceledOn_Date => this.exec.CanceledOn_Date;

            public string CreatedBy_User_Name => this.exec.CanceledBy_User_Name;
            public DateTime CreatedOn_Date => this.exec.CreatedOn_Date;
            public DateTime? ExecutionEnded_Date => this.exec.ExecutionEnded_Date;

            /// <summary>
            /// These read the lazy environment and return null when no environment detail was
            /// resolved.
            /// </summary>
            public int? Environment_Id => this.environment.Value?.Environment_Id;
            public string Environment_Name => this.environment.Value?.Environment_Name;

            public int Execution_Id => this.exec.Execution_Id;
            /// <summary>
            /// The mode code is fixed to "E", matching the event listener mode handled in
            /// CreateAsync.
            /// </summary>
            public string ExecutionMode_Code => "E";
            public string ExecutionRunState_Code => this.exec.ExecutionRunState_Code;
            public string ExecutionStatus_Code => this.exec.ExecutionStatus_Code;
            public DateTime ExecutionStart_Date => this.exec.ExecutionStart_Date;

            public int? Promotion_Id => this.promotion.Value?.Promotion_Id;

            public int? Release_Id => this.release.Value?.Release_Id;
            public string Release_Name => this.release.Value?.Release_Name;
            public string Release_Number => this.release.Value?.Release_Number;

            public int? Build_Id => this.build.Value?.Build_Id;
            public string Build_Number => this.build.Value?.Build_Number;

            /// <summary>
            /// The pipeline name comes from the resolved build, so it is null whenever the release
            /// or build could not be resolved.
            /// </summary>
            public string Pipeline_Name => this.build.Value?.Pipeline_Name;

            public string PipelineStage_Name { get; }


        }

        /// <summary>
        /// Each FailedExecution overload takes a different detail-row type and does the same thing:
        /// a CompletedExecution for that row's execution id carrying one error message with status
        /// "E".
        /// </summary>
        private static ActiveExecution FailedExecution(BuildCompletionExecutions_Extended buildExec, string errorMessage)
        {
            return new CompletedExecution(buildExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(PipelineStageTargetExecutions_Extended buildExec, string errorMessage)
        {
            return new CompletedExecution(buildExec.Execution_Id, errorMessage);
        }

        private static ActiveExecution FailedExecution(BuildExecutions_Extended buildExec, string errorMessage)
        {
            return new CompletedExecution(buildExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(BuildTriggerExecutions_Extended triggerExec, string errorMessage)
        {
            return new CompletedExecution(triggerExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(EventListenerExecutions_Extended eventExec, string errorMessage)
        {
            return new CompletedExecution(eventExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(PipelineStageDeploymentExecutions_Extended pipelineStageDeploymentExec, string errorMessage)
        {
            return new CompletedExecution(pipelineStageDeploymentExec.Execution_Id, errorMessage);
        }

        /// <summary>
        /// Used when validation wrote to a ProvisionalLogger; the logger supplies both the status
        /// code and every collected message.
        /// </summary>
        private static ActiveExecution FailedExecution(int executionId, ProvisionalLogger logger)
        {
            return new CompletedExecution(executionId, logger.StatusCode, logger.Messages);
        }

        /// <summary>
        /// Zero-based lookup of the target recorded on the execution row. For example, with three
        /// targets, index 2 returns the third target and index 3 returns null. A row with no index
        /// also returns null.
        /// </summary>
        private static PipelineStageTarget ResolveTarget(PipelineStage stage, PipelineStageTargetExecutions_Extended buildExec)
        {
            if (!buildExec.PipelineStageTarget_Index.HasValue)
                return null;

            var targetIndex = buildExec.PipelineStageTarget_Index.Value;

            if (targetIndex < stage.Targets.Count)
                return stage.Targets[targetIndex];

            return null;
        }

        /// <summary>
        /// Builds the Deploy-Target action for one stage target. Index is always passed; Plan and
        /// Environment are added only when non-empty. For example, target 1 with script "deploy"
        /// and no environment gives {Index: "1", Plan: "deploy"}. Sequential and parallel stage
        /// runs both use this, so index numbering matches in both modes.
        /// </summary>
        internal static ActionStatement GetTargetStatement(PipelineStageTarget target, int index)
        {
            var args = new Dictionary<string, string>
            {
                ["Index"] = index.ToString()
            };
            if (!string.IsNullOrEmpty(target.ScriptId))
            {
                args["Plan"] = target.ScriptId;
            }
            if (!string.IsNullOrEmpty(target.EnvironmentName))
            {
                args["Environment"] = target.EnvironmentName;
            }
            return new ActionStatement(
                actionName: "BuildMaster::Deploy-Target",
                arguments: args,
                forEachItem: null,
                namedReturn: null);
        }

        /// <summary>
        /// Turns a plain Script item into a statement block and returns either a script or an error
        /// message, never both. A load error returns the message. A name not ending in ".otter"
        /// becomes one action statement from its script language. Otherwise the content is
        /// compiled, and any parameters are assigned as variables ahead of the compiled statements.
        /// </summary>
        private static (ScopedStatementBlock script, string errorMessage) CompileOtterScript(RaftItemLoadResults script)
        {
            var scriptInfo = Scripting.GetScriptInfo(script);

            if (scriptInfo.LoadError != null)
                return (null, $"There was an error loading script \"{scriptInfo.FileName}\": {scriptInfo.LoadError.Message}");

            var scriptStatementInfo = new ScriptStatementInfo(scriptInfo.FileName, new Dictionary<string, string>(), scriptInfo.Language.CallOperationType);

            // The extension test is case-sensitive, so only names ending exactly in ".otter" are
            // compiled here; all others go through their language's action statement without
            // compiling.
            if (!script.ItemName.EndsWith(".otter"))
            {
                return (new ScopedStatementBlock([scriptInfo.Language.GetActionStatement(scriptStatementInfo, null)]), null);
            }

            ScriptProcessorOutput otterScript;
            using (var contentStream = script.Item.OpenRead())
                otterScript = Compiler.Compile(contentStream);

            // Only errors at Error level or above are listed in the message.
            if (otterScript.Script is null)
            {
                return (null, "Error processing OtterScript:" + Environment.NewLine + string.Join(Environment.NewLine, otterScript.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));
            }

            if (scriptStatementInfo.Parameters.Count <= 0)
            {
                return (otterScript.Script, null);
            }

            var statements = new List<Statement>();
            foreach (var item in scriptStatementInfo.Parameters)
            {
                // The value's first character picks the variable type: '@' gives a vector, '%' a
                // map, anything else a scalar. For example, Items = "@(a,b)" becomes a vector
                // assignment.
                var type = item.Value.StartsWith('@') ? RuntimeValueType.Vector : item.Value.StartsWith('%') ? RuntimeValueType.Map : RuntimeValueType.Scalar;
                statements.Add(new AssignVariableStatement(new RuntimeVariableName(item.Key, type), item.Value));
            }

            // The assignments come first so the compiled statements can read them, and the
            // compiled script's templates are carried into the new block.
            var finalScript = new ScopedStatementBlock(statements.Concat(otterScript.Script.Statements), otterScript.Script.Templates.Values);
            return (finalScript, null);
        }

        /// <summary>
        /// Builds the executer for an ad hoc build script. It loads the execution's deployment
        /// variables, the environments of the build's server and all environment names, then wraps
        /// the plan in a server context set to that server. Unlike pipeline target runs, no server
        /// roles are supplied.
        /// </summary>
        private static async Task<PlanExecuter.OtterScriptExecuter> CreateAdHocBuildExecuterAsync(BuildExecutions_Extended execution, ScopedStatementBlock plan)
        {
            var deploymentVariables = new List<BuildMasterVariable>();

            Dictionary<int, string> environmentNames;
            ILookup<int, EnvironmentServers_Extended> serverEnvironments;
            string serverName;

            using (var db = new DB.Context())
            {
                foreach (var v in await db.Variables_GetDeploymentVariablesAsync(execution.Execution_Id))
                {
                    deploymentVariables.Add(new BuildMasterVariable(v));
                }

                var envs = await db.Environments_GetEnvironmentsAndServersAsync(testServersOnly: false);
                // Only the build's own server is kept in the lookup. The server context below
                // takes its name from the server itself, which may be in no environment.
                serverEnvironments = envs.EnvironmentServers_Extended
                    .Where(es => es.Server_Id == execution.Server_Id)
                    .ToLookup(es => es.Server_Id);
                // First throws InvalidOperationException when no server row comes back for the
                // build's Server_Id.
                serverName = (await db.Servers_GetServerAsync(execution.Server_Id)).Servers.First().Server_Name;

                environmentNames = (await db.Environments_GetEnvironmentsAsync())
                    .ToDictionary(e => e.Environment_Id, e => e.Environment_Name);
            }
            // The server context is applied after the database work, so the name is read from the
            // server row itself and not from the environment lookup.
            plan = new ScopedStatementBlock(
                [
                    new SetContextStatement(
                        "server", 
                        serverName,
                        plan
                    )
                ]
            );
            var startData = new PlanExecuter.ExecuterStartData
            {
                ServerEnvironments = serverEnvironments,
                EnvironmentNames = environmentNames,
                DeploymentVariables = deploymentVariables
            };
            var planExec = new PlanExecuter.OtterScriptExecuter(execution, plan, startData);
            return planExec;
        }

        /// <summary>
        /// Builds the executer for one pipeline stage target. It supplies every server role with
        /// its member server ids, all environment names, a server-to-environment lookup over all
        /// servers, and deployment variables in the order pipeline constants, database variables,
        /// then promotion variables.
        /// </summary>
        private static async Task<PlanExecuter.OtterScriptExecuter> CreatePipelineStageTargetExecuterAsync(Pipeline pipeline, PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock plan)
        {
            // Role names are keyed ignoring case, so Add throws ArgumentException if two roles
            // differ only by case.
            var serverRoles = new Dictionary<string, PlanExecuter.ServerRoleInfo>(StringComparer.OrdinalIgnoreCase);
            var deploymentVariables = new List<BuildMasterVariable>();

            using (var db = new DB.Context())
            {
                var roles = await db.ServerRoles_GetServerRolesAsync();
                var roleServers = await db.ServerRoles_GetServerRoleServersAsync();

                // GroupJoin gives each role the ids of its servers; a role with no servers gets an
                // empty list rather than being dropped.
                foreach (var role in roles
                    .GroupJoin(roleServers, r => r.ServerRole_Id, s => s.ServerRole_Id, (r, g) => new PlanExecuter.ServerRoleInfo(r.ServerRole_Id, r.ServerRole_Name, g.Select(s => s.Server_Id)))
                )
                {
                    serverRoles.Add(role.Name, role);
                }
            }

            // The pipeline's constants come before the database variables.
            deploymentVariables.AddRange(GetPipelineConstants(pipeline, execution.PipelineStage_Name));

            using (var db = new DB.Context())
            {
                foreach (var v in await db.Variables_GetDeploymentVariablesAsync(execution.Execution_Id))
                {
                    deploymentVariables.Add(new BuildMasterVariable(v));
                }
                // Promotion values are appended last. When the promotion row is missing, the null
                // XML yields no variables.
                deploymentVariables.AddRange(GetPromotionVariables((await db.Builds_GetPromotionAsync(execution.Promotion_Id))?.Variables_Xml));

                var envs = await db.Environments_GetEnvironmentsAndServersAsync(testServersOnly: false);
                // Unlike the ad hoc path, the lookup covers every server, since role and
                // environment iteration may reach any of them.
                var serverEnvironments = envs.EnvironmentServers_Extended
                    .ToLookup(es => es.Server_Id);

                var environmentNames = (await db.Environments_GetEnvironmentsAsync())
                    .ToDictionary(e => e.Environment_Id, e => e.Environment_Name);

                var startData = new PlanExecuter.ExecuterStartData
                {
                    ServerRoles = serverRoles,
                    EnvironmentNames = environmentNames,
                    ServerEnvironments = serverEnvironments,
                    DeploymentVariables = deploymentVariables
                };

                var planExec = new PlanExecuter.OtterScriptExecuter(execution, plan, startData);
                return planExec;
            }
        }

        /// <summary>
        /// Constant pipeline template variables (which the pipeline's page saves with Deploy usage) apply when
        /// they list no stages, or when one listed stage matches the stage ignoring case.
        /// </summary>
        private static IEnumerable<BuildMasterVariable> GetPipelineConstants(Pipeline pipeline, string stageName)
        {
            // The stage is looked up once per variable, and the query is lazy, so it runs when the
            // caller enumerates it. If stageName matches no stage, the null stage name matches
            // nothing, and only constants that list no stages apply. For example, constants scoped
            // to ["Prod"] and to [] give only the second for stage "Test".
            return pipeline.TemplateVariables
                .Where(v => v.Usage == TemplateVariableUsage.Deploy)
                .Where(v => v.Type == VariableTemplateType.Constant)
                .Select(v => new
                {
                    v,
                    stage = pipeline.Stages.TryGetStage(stageName)
                })
                .Where(a =>
                    a.v.PipelineStageNames.Count == 0
                    || a.v.PipelineStageNames.Any(name => name.Equals(a.stage?.Name, StringComparison.OrdinalIgnoreCase))
                )
                .Select(a => new BuildMasterVariable(a.v.Name, a.v.InitialValue, BuildMasterVariableScope.PipelineStage, a.v.Sensitive));
        }

        /// <summary>
        /// The values prompted for when the promotion was deployed, as BuildModel.DeployBuildAsync stores them
        /// with the promotion (&lt;Variables&gt;&lt;Variable Name="..." Value="..." /&gt;&lt;/Variables&gt;).
        /// </summary>
        private static IEnumerable<BuildMasterVariable> GetPromotionVariables(string variablesXml)
        {
            // Null or whitespace XML yields no variables. Otherwise malformed XML throws from
            // XElement.Parse. Only direct Variable children are read, and a missing Name or Value
            // attribute becomes null through the string cast.
            if (string.IsNullOrWhiteSpace(variablesXml))
                return [];

            return XElement.Parse(variablesXml)
                .Elements("Variable")
                .Select(e => new BuildMasterVariable((string)e.Attribute("Name"), (string)e.Attribute("Value"), BuildMasterVariableScope.DeploymentMerge, false));
        }

        /// <summary>
        /// Builds the executer for a whole stage. Validation problems are written to the log sink
        /// and null is returned, which the caller turns into a failed execution. The script is the
        /// stage's targets wrapped with pre-deploy, success and failure listeners. Variables here
        /// are pipeline constants and promotion values only; database deployment variables are not
        /// loaded on this path.
        /// </summary>
        private static PlanExecuter.OtterScriptExecuter CreatePipelineStageExecuter(PipelineStageDeploymentExecutions_Extended execution, Pipeline pipeline, ILogSink log)
        {
            if (string.IsNullOrEmpty(execution.PipelineStage_Name))
            {
                log.LogError("Pipeline stage name is not specified.");
                return null;
            }

            var stage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, execution.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
            if (stage == null)
            {
                log.LogError($"Stage \"{execution.PipelineStage_Name}\" not found in \"{execution.Pipeline_Name}\" pipeline.");
                return null;
            }

            // A null script from the builder also means failure, with any cause already written to
            // the logger.
            var otterScript = buildPipelineStageOtterScript(log);
            if (otterScript == null)
            {
                return null;
            }

            var deploymentVariables = GetPipelineConstants(pipeline, stage.Name).Concat(GetPromotionVariables(DB.Builds_GetPromotion(execution.Promotion_Id)?.Variables_Xml)).ToList();
            return new PlanExecuter.OtterScriptExecuter(execution, otterScript, new PlanExecuter.ExecuterStartData { DeploymentVariables = deploymentVariables });

            ScopedStatementBlock buildPipelineStageOtterScript(ILogSink logger)
            {
                // Only run-statement listeners apply, and only when they list no stages or list
                // this stage ignoring case.
                var eventListeners = pipeline.EventListeners.OfType<RunStatementEventListener>().Where(l => l.PipelineStageNames.Count == 0 || l.PipelineStageNames.Contains(stage.Name, StringComparer.OrdinalIgnoreCase)).ToList();

                // The first server with a LocalAgent configuration is the default host for
                // listeners that name no server; it may be null.
                var localhost = Data.DB.Servers_GetServers().FirstOrDefault(s => Persistence.TryDeserializeFromPersistedObjectXml(s.Agent_Configuration, out LocalAgent _));

                // Each listener for the given event becomes a SetContextStatement that runs its
                // statement on the chosen server. When neither RunOnServer nor a local server
                // yields a name, InvalidOperationException is thrown rather than logged, so it
                // escapes the builder.
                Statement[] getStatementsForEvent(PipelineEvent e)
                {
                    var statements = new List<Statement>();

                    foreach (var eventListener in eventListeners.Where(l => l.Event == e))
                    {
                        var server = AH.CoalesceString(eventListener.RunOnServer, localhost?.Server_Name)
                            ?? throw new InvalidOperationException("No local servers were found, and a server was not specified for " + e.GetType().Name);

                        statements.Add(new SetContextStatement("server", server, new ScopedStatementBlock([eventListener.ToStatement()])));
                    }

                    return [.. statements];
                }

                // Builds the target statements. Sequential mode emits one Deploy-Target per target
                // in list order. Parallel mode runs each group's targets as background operations
                // and awaits the group before the next group starts.
                ScopedStatementBlock buildStageTargets()
                {
                    var otterScript = new ScopedStatementBlock([]);
                    IEnumerable<Statement> deploymentSequence()
                    {
                        if (stage.TargetExecutionMode == TargetExecutionMode.Sequential)
                        {
                            yield return new LogStatement(Privobex.ExecutionEngine.LogLevel.Debug, $"Executing {stage.Targets.Count} targets sequentially...");

                            var sequentialTargets = stage.Targets
                                .Select((target, index) => GetTargetStatement(target, index));
                            foreach (var t in sequentialTargets) yield return t;
                        }
                        else
                        {
                            // Null, zero and negative groupings all fall into group 0, and groups
                            // run in ascending key order. For example, groupings null, 2, 1, 2
                            // give group 0 {t0}, then group 1 {t2}, then group 2 {t1, t3}.
                            var targetsGrouping = stage.Targets
                                .GroupBy(g => g.ParallelGrouping > 0 ? g.ParallelGrouping ?? 0 : 0)
                                .OrderBy(g => g.Key)
                                .ToList()
                                ;

                            if (targetsGrouping.Count > 1)
                                yield return new LogStatement(Privobex.ExecutionEngine.LogLevel.Debug, $"Executing {stage.Targets.Count} targets in parallel across {targetsGrouping.Count} groups ...");
                            else
                                yield return new LogStatement(Privobex.ExecutionEngine.LogLevel.Debug, $"Executing {stage.Targets.Count} targets in parallel...");

                            foreach (var group in targetsGrouping)
                            {
                                // Every target in a group shares the token ah_groupN, e.g. group 2
                                // uses "ah_group2" with title "Group 2". The await that follows
                                // the group's block uses the same token, which keeps the next
                                // group from starting early.
                                var token = targetsGrouping.Count == 0 ? null : $"ah_group{group.Key}";
                                var title = group.Key == 0 ? "Group (Initial)" : $"Group {group.Key}";

                                // Each target keeps its position in the stage list as its index,
                                // so Deploy-Target receives the same index as in sequential mode.
                                var parallelTargets = group
                                    .Select(target => new { target, index = stage.Targets.IndexOf(target) })
                                    .Select(a => new { a.target, a.index, statements = GetTargetStatement(a.target, a.index) })
                                    .Select(a => new ExecutionDirectiveStatement(new ScopedStatementBlock([a.statements]),
                                        new ExecutionDirective
                                        {
                                            Asynchronous = true,
                                            AsyncToken = token
                                        }))
                                ;
                                yield return new AnonymousBlockStatement(new ScopedStatementBlock(parallelTargets)) { Description = title };
                                yield return new AwaitStatement(token);
                            }
                        }
                    }

                    // The iterator is materialized once; both branches start with a debug log
                    // statement.
                    var sequence = new List<Statement>(deploymentSequence());
                    if (sequence.Count > 0)
                    {
                        otterScript = new ScopedStatementBlock(sequence);
                    }
                    return otterScript;
                }

                // Wrapping order matters. Pre-deploy listeners run and are awaited before the
                // targets, and success listeners are appended after them. The failure wrapper is
                // applied last, so its try covers the pre-deploy and success listeners as well as
                // the targets.
                var script = buildStageTargets();

                var preDeploymentEventStatements = getStatementsForEvent(PipelineEvent.BeforeStageDeploy);
                // The await without a token waits for background operations started by the
                // pre-deploy listeners before targets begin.
                if (preDeploymentEventStatements.Length > 0)
                {
                    script = new ScopedStatementBlock([
                        new AnonymousBlockStatement(new ScopedStatementBlock(preDeploymentEventStatements)) { Description = "Pre-deployment Events" },
                        new AwaitStatement(),
                        new AnonymousBlockStatement(script) { Description = "Deploy Targets" },
                    ]);
                }

                var postDeploymentEventStatements = getStatementsForEvent(PipelineEvent.StageDeploySuccess);
                if (postDeploymentEventStatements.Length > 0)
                {
                    script = new ScopedStatementBlock([
                        .. script.Statements,
                        new AnonymousBlockStatement(new ScopedStatementBlock(postDeploymentEventStatements)) { Description = "Post-deployment Steps" }
                    ]);
                }

                // On failure, the error listeners run and the ThrowStatement rethrows, so the
                // execution still ends as failed after they run.
                var postDeploymentErrorEventStatements = getStatementsForEvent(PipelineEvent.StageDeployFailure);
                if (postDeploymentErrorEventStatements.Length > 0)
                {
                    script = new ScopedStatementBlock([
                        new TryStatement(
                            script,
                            new ScopedStatementBlock([
                                new AnonymousBlockStatement(new ScopedStatementBlock(postDeploymentErrorEventStatements)) { Description = "Post-deployment Error Events" },
                                new ThrowStatement()
                            ])
                        )
                    ]);
                }

                return script;
            }
        }

        /// <summary>
        /// Reloads the event listener execution and its occurrence to build the data adapter. A
        /// missing occurrence throws ArgumentException. Detail names are keyed ignoring case, so
        /// ToDictionary throws if two details differ only by case. The executer is built with no
        /// start data.
        /// </summary>
        private static async Task<PlanExecuter.OtterScriptExecuter> CreateEventListenerExecuterAsync(int executionId, int eventOccurrenceId, ScopedStatementBlock plan)
        {
            var exec = await DB.Executions_GetEventListenerExecutionAsync(executionId);
            var occ = await DB.Events_GetEventOccurrenceAsync(eventOccurrenceId);

            var eventOccurence = occ.EventOccurences_Extended.FirstOrDefault()
                ?? throw new ArgumentException($"Event occurrence ID={eventOccurrenceId} not found.");

            var details = occ.EventOccurenceDetails.ToDictionary(d => d.Detail_Name, d => (object)d.Detail_Value, StringComparer.OrdinalIgnoreCase);

            var data = new EventListenerExecuterData(exec, eventOccurence, details);
            var planExec = new PlanExecuter.OtterScriptExecuter(data, plan);
            return planExec;
        }

        /// <summary>
        /// Selects completion listeners by build status. PipelineRejected listeners run only when
        /// the status name is exactly "Rejected", and PipelineComplete listeners run for any other
        /// status. Other events are ignored. The server name is resolved before the event is
        /// checked, so any run-statement listener with no server throws when no local server
        /// exists. The result is never null.
        /// </summary>
        private static PlanExecuter.OtterScriptExecuter CreateBuildCompletionExecuter(BuildCompletionExecutions_Extended execution, Pipeline pipeline, ILogSink log)
        {
            var localhost = Data.DB.Servers_GetServers().FirstOrDefault(s => Persistence.TryDeserializeFromPersistedObjectXml(s.Agent_Configuration, out LocalAgent _));
            var statements = new List<Statement>();
            foreach (var e in pipeline.EventListeners)
            {
                if (e is RunStatementEventListener l)
                {
                    var server = AH.CoalesceString(e.RunOnServer, localhost?.Server_Name)
                        ?? throw new InvalidOperationException("No local servers were found, and a server was not specified for " + e.GetType().Name);

                    var statement = new SetContextStatement("server", server, new ScopedStatementBlock([l.ToStatement()]));

                    if (e.Event == PipelineEvent.PipelineRejected)
                    {
                        if (execution.BuildStatus_Name == "Rejected")
                        {
                            statements.Add(statement);
                        }
                    }
                    else if (e.Event == PipelineEvent.PipelineComplete)
                    {
                        if (execution.BuildStatus_Name != "Rejected")
                        {
                            statements.Add(statement);
                        }
                    }
                }

            }

            var planExec = new PlanExecuter.OtterScriptExecuter(
                execution,
                new ScopedStatementBlock(statements)
                );
            return planExec;
        }
    }
}
