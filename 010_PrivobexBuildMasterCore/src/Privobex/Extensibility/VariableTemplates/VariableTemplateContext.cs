using System.Collections.Generic;
using Privobex.BuildMaster;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>
    /// What a variable prompt is shown for: the application, and where known the release, build and pipeline stage,
    /// with the variable values already set there.
    /// </summary>
    public sealed class VariableTemplateContext
    {
        public VariableTemplateContext(int? applicationId, int? releaseId = null, int? buildId = null, string pipelineStageName = null, IReadOnlyDictionary<string, string> variables = null)
        {
            this.ApplicationId = applicationId;
            this.ReleaseId = releaseId;
            this.BuildId = buildId;
            this.PipelineStageName = pipelineStageName;
            this.Variables = variables ?? new Dictionary<string, string>();
        }
        public VariableTemplateContext(int? applicationId, int? releaseId, IReadOnlyDictionary<string, string> variables) : this(applicationId, releaseId, null, null, variables)
        {
        }
        public VariableTemplateContext(ApplicationId applicationId) : this((int?)applicationId)
        {
        }

        public int? ApplicationId { get; }
        public int? ReleaseId { get; }
        public int? BuildId { get; }
        public string PipelineStageName { get; }
        public IReadOnlyDictionary<string, string> Variables { get; }
    }
}
