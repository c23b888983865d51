/*
 * Supplies the build-trigger parts of an OtterScript execution. The constructor stores the trigger
 * execution and the possibly null server. When the trigger has no plan name, it appends a
 * BuildTriggerVariables map holding every deployment variable. Execution and application
 * properties come from the trigger execution, while the release, build, environment, promotion and
 * pipeline properties all return null. GetExternalContextAsync accepts only server and directory
 * contexts, and global variable lookup cascades through the stored deployment variables.
 */
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class BuildTriggerExecuter : OtterScriptExecuter
    {
        private readonly List<BuildMasterVariable> deploymentVariables;

        public BuildTriggerExecuter(ScopedStatementBlock plan, BuildTriggerExecutions_Extended triggerExecution, Servers server, List<BuildMasterVariable> deploymentVariables)
            : base(plan, null, null)
        {
            this.Execution = triggerExecution;
            this.Server = server;

            // A null, empty or whitespace plan name counts as no plan.
            if (string.IsNullOrWhiteSpace(triggerExecution.Plan_Name))
            {
                // The map is built before the Add, so it does not contain itself. With variables
                // A=1 and B=2, the list ends with three entries, the last mapping A to 1 and B to
                // 2. The caller's list is changed in place, and ToDictionary throws on duplicate
                // names.
                deploymentVariables.Add(new BuildMasterVariable(
                new RuntimeVariableName("BuildTriggerVariables", RuntimeValueType.Map),
                new RuntimeValue(
                        deploymentVariables.ToDictionary(v => v.Name.Name, v => v.Value)
                    ),
                BuildMasterVariableScope.DeploymentMerge,
                false
                ));
            }

            this.deploymentVariables = deploymentVariables;
        }

        public BuildTriggerExecutions_Extended Execution { get; }
        public Servers Server { get; }

        public override int ExecutionId => this.Execution.Execution_Id;
        public override int? ApplicationId => this.Execution.Application_Id;
        public override string ApplicationName => this.Execution.Application_Name;
        public override int? ApplicationGroupId => this.Execution.ApplicationGroup_Id;
        public override int? ReleaseId => null;
        public override string ReleaseNumber => null;
        public override string ReleaseName => null;
        public override int? BuildId => null;
        public override string BuildNumber => null;
        public override int? EnvironmentId => null;
        public override string EnvironmentName => null;
        public override int? PromotionId => null;
        public override RaftItemId PipelineId => null;
        public override string PipelineStageName => null;

        public override async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            // The cast runs before the context type is checked, so a
            // non-BuildMasterExecutionContext throws InvalidCastException even for a type that
            // would be rejected.
            var currentContext2 = (BuildMasterExecutionContext)currentContext.ExternalContext;
            // The comparison ignores case, so "Server" and "SERVER" both match.
            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                ServerInfo info;
                try
                {
                    // A log scope that is not a ScopedLogger is passed as null.
                    info = await GetServerAsync(contextValue, currentContext.CancellationToken, currentContext.LogScope as ScopedLogger);
                }
                catch (Exception ex)
                {
                    // Every exception type is caught, so an OperationCanceledException from the
                    // lookup would also surface as an ExecutionFailureException, with its full
                    // text in the message.
                    throw new ExecutionFailureException($"Unable to initialize server {contextValue}: {ex}");
                }
                if (info == null)
                    throw new ExecutionFailureException("Could not resolve server " + contextValue);

                return currentContext2.WithServer(info);
            }
            else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                return currentContext2.WithDirectory(contextValue);
            }
            else
            {
                throw new ExecutionFailureException(true, $"Cannot set {contextType} context in a build trigger execution.");
            }
        }

        protected override Task<IRuntimeVariable> TryGetGlobalVariableInternalAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            var bmContext = new SimpleBuildMasterContext((BuildMasterExecutionContext)context.ExternalContext);

            // The lookup is synchronous, so the result is wrapped in a completed task. The
            // deployment variables passed in include the BuildTriggerVariables map when the
            // constructor added it.
            return Task.FromResult((IRuntimeVariable)BuildMasterVariable.GetCascadedVariable(variableName.Name, bmContext, null, this.deploymentVariables, true));
        }
    }
}
