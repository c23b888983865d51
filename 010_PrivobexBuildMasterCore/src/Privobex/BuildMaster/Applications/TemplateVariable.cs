using System.Collections.Generic;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>A variable that a pipeline or release template prompts for (or sets) at release, build or deployment.</summary>
    public sealed class TemplateVariable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public string InitialValue { get; set; }
        public bool Sensitive { get; set; }
        public string CustomRenderer { get; set; }
        public string[] ListValues { get; set; }
        public bool ListMultiple { get; set; }
        public bool ListRestrict { get; set; }
        public TemplateVariableUsage Usage { get; set; }
        /// <summary>The stages it is prompted for at deployment; none means every stage.</summary>
        public List<string> PipelineStageNames { get; set; } = [];
    }
}
