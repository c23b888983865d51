/*
 * Agent with no backing connection, shared as one singleton, whose description is empty and whose
 * service requests throw.
 */
using System;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class NullAgent : BuildMasterAgent
    {
        public static readonly NullAgent Instance = new();

        public override RichDescription GetDescription() => new();
        /// <summary>
        /// Whatever service type is asked for, AgentRequiredException is raised instead of a
        /// service being returned.
        /// </summary>
        protected override object GetAgentServiceInternal(Type service) => throw new AgentRequiredException();
    }
}
