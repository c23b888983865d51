using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Documentation;

namespace Privobex.Extensibility.PromotionRequirements
{
    public enum PromotionRequirementState
    {
        Met,
        NotMet,
        Error,
        Unsatisfied
    }

    /// <summary>
    /// What a requirement reports about a build: its state, with a description of why.
    /// </summary>
    public sealed class PromotionRequirementStatus(PromotionRequirementState state, RichDescription description = null)
    {
        public PromotionRequirementState State { get; } = state;
        public RichDescription Description { get; } = description;

        public override string ToString() => this.Description == null ? this.State.ToString() : this.State + ": " + this.Description;
    }

    /// <summary>
    /// The build a requirement is checked for: its application, release and build, and the pipeline stage (with its
    /// environments) it would be promoted to.
    /// </summary>
    public sealed class PromotionContext(int? applicationId, string releaseNumber, string buildNumber, string pipelineStageName, ISet<int> environmentIds, int? releaseId, int? buildId)
    {
        public int? ApplicationId { get; } = applicationId;
        public string ReleaseNumber { get; } = releaseNumber;
        public string BuildNumber { get; } = buildNumber;
        public string PipelineStageName { get; } = pipelineStageName;
        public ISet<int> EnvironmentIds { get; } = environmentIds;
        public int? ReleaseId { get; } = releaseId;
        public int? BuildId { get; } = buildId;
    }

    /// <summary>
    /// A check that a build must pass, automatically, before it is promoted to a pipeline stage.
    /// </summary>
    public abstract class PromotionRequirement
    {
        public abstract RichDescription GetDescription();
        public abstract Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context);
    }
}
