/*
 * Wraps a build trigger run as an active execution. CreateAsync loads the execution's deployment
 * variables and, when the trigger has a repository monitor with an execute-on server, that server,
 * then passes both to a new BuildTriggerExecuter. ExecuteAsync runs the executer and, in a finally
 * block, passes the execution id to the resource pool manager and the priority manager, so those
 * calls happen whether the run returns or throws. Cancel and GetStatus delegate to the executer.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.ExecutionEngine;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine.Executer;
using System.Linq;
using System.Threading.Tasks;
using db = Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActiveBuildTriggerExecution : ActiveExecution
    {
        private readonly BuildTriggerExecuter executer;
        private ActiveBuildTriggerExecution(BuildTriggerExecuter executer)
        {
            this.executer = executer;
            // Set once here; a null monitor name or application name becomes an empty string in
            // the concatenation.
            this.Description = "Executing repository monitor " + this.executer.Execution.RepositoryMonitor_Name + " for " + this.executer.ApplicationName;
        }

        public override string Description
        {
            get;
        }

        public static async Task<ActiveBuildTriggerExecution> CreateAsync(BuildTriggerExecutions_Extended exec, ScopedStatementBlock block)
        {
            // Materialized as a List because the BuildTriggerExecuter constructor may append a
            // BuildTriggerVariables map to this same list.
            var deploymentVariables = (from v in await db.Variables_GetDeploymentVariablesAsync(exec.Execution_Id)
                                       select new BuildMasterVariable(v)).ToList();
            // Stays null when there is no monitor id, no matching monitor, or no execute-on
            // server; the executer then receives a null server.
            Servers server = null;
            if (exec.RepositoryMonitor_Id != null)
            {
                // FirstOrDefault yields null for an unknown monitor, and the null-conditional
                // check below handles that case.
                var monitor = (await db.RepositoryMonitors_GetRepositoryMonitorAsync(exec.RepositoryMonitor_Id)).RepositoryMonitors_Extended.FirstOrDefault();
                if (monitor?.ExecuteOn_Server_Id != null)
                {
                    var servers = await db.Servers_GetServerAsync(monitor.ExecuteOn_Server_Id);
                    server = servers.Servers.FirstOrDefault();
                }
            }

            return new ActiveBuildTriggerExecution(
                new BuildTriggerExecuter(block, exec, server, deploymentVariables)
            );
        }

        public override void Cancel() => this.executer.Cancel();

        public override async Task ExecuteAsync()
        {
            try
            {
                await this.executer.ExecuteAsync();
            }
            finally
            {
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);
            }
        }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }
    }
}
