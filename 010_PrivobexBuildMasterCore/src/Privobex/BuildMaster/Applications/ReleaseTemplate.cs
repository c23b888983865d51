using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Privobex.BuildMaster.Rafts;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>What a new release starts with: its pipeline, the variables it prompts for, and (legacy) its deployables; stored as JSON in a raft item.</summary>
    public sealed partial class ReleaseTemplate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The pipeline (app-relative name) that releases made from the template use.</summary>
        public string Pipeline { get; set; }
        /// <summary>Releases made from the template can't choose another pipeline.</summary>
        public bool RestrictOverridePipeline { get; set; }
        public List<TemplateVariable> TemplateVariables { get; set; } = [];
        public List<ReleaseDeployableTemplate> Deployables { get; set; } = [];
        /// <summary>Which deployables (and versions) a release made from the template starts with.</summary>
        public DefaultDeployableOption DefaultDeployableOption { get; set; }
        /// <summary>Releases made from the template can't have variables other than the template's.</summary>
        public bool RestrictVariables { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter());

        public static ReleaseTemplate CreateFromJson(string json)
        {
            var template = JsonConvert.DeserializeObject<ReleaseTemplate>(json) ?? throw new JsonSerializationException("The release template is empty.");
            template.TemplateVariables ??= [];
            template.Deployables ??= [];
            return template;
        }

        /// <summary>Reads the template from its raft item; the result tells when it doesn't exist or can't be read.</summary>
        public static ReleaseTemplateLoadResults LoadFromRaftItem(RaftItemLoadResults item)
        {
            if (!item.Exists)
                return new ReleaseTemplateLoadResults(item.RaftItemId, null, false);
            try
            {
                var template = CreateFromJson(item.Item.ReadAllText());
                template.Name ??= item.ItemName;
                return new ReleaseTemplateLoadResults(item.RaftItemId, template, true, item: item);
            }
            catch (JsonException ex)
            {
                return new ReleaseTemplateLoadResults(item.RaftItemId, null, true, ex.Message, item);
            }
        }
    }

    /// <summary>A deployable that releases made from a template include; "Application::Deployable" for an imported one.</summary>
    public sealed class ReleaseDeployableTemplate
    {
        public string Name { get; set; }
        /// <summary>For an imported deployable, the release of its application that is referenced.</summary>
        public string ReferencedReleaseNumber { get; set; }
    }

    public sealed class ReleaseTemplateLoadResults
    {
        public ReleaseTemplateLoadResults(RaftItemId raftItemId, ReleaseTemplate releaseTemplate, bool exists, string error = null, RaftItemLoadResults item = null)
        {
            this.LastWriteTime = item?.LastWriteTime ?? default;
            this.ModifiedByUser = item?.ModifiedByUser;
            this.RaftItemId = raftItemId;
            this.ReleaseTemplate = releaseTemplate;
            this.Exists = exists;
            this.Error = error;
        }

        public RaftItemId RaftItemId { get; }
        public ReleaseTemplate ReleaseTemplate { get; }
        public bool Exists { get; }
        public string Error { get; }
        public bool Valid => this.Exists && this.ReleaseTemplate != null;
        public string Name => this.RaftItemId.ItemName;
        /// <summary>When the raft item was last written; the default value for a template that isn't stored.</summary>
        public DateTimeOffset LastWriteTime { get; }
        public string ModifiedByUser { get; }
    }
}
