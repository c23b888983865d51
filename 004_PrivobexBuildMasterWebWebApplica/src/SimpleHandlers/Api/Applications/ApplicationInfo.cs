/*
 * Copies an extended application row and its persisted XML configuration into a flat object for
 * JSON output. Properties left null are omitted from the JSON. The parameterless constructor
 * yields an instance with every property null.
 */
using Privobex.BuildMaster.Data.Tables;
using Newtonsoft.Json;
using Privobex.BuildMaster.Applications;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
internal class ApplicationInfo
{
    public ApplicationInfo()
    {
    }
    public ApplicationInfo(Applications_Extended a )
    {
        this.Id = a.Application_Id;
        this.Name = a.Application_Name;
        this.Description = a.Application_Description;
        this.GroupName = a.ApplicationGroup_Name;
        this.Active = (bool)a.Active_Indicator;
        this.BuildNumberScheme = a.BuildNumber_Scheme_Name;
        this.Raft = a.Raft_Name;

        // If the stored configuration XML fails to deserialize, a default configuration is used
        // instead, so the constructor still completes and the configuration-derived properties get
        // default values.
        if (!Persistence.TryDeserializeFromPersistedObjectXml<ApplicationConfiguration>(a.ApplicationConfiguration_Xml, out var ac))
            ac = new ApplicationConfiguration();

        var releaseUsageSettings = ac.ReleaseUsage;
        this.ReleaseUsage = releaseUsageSettings.ToString();
        this.AllowIssues = ac.AllowBuildMasterIssues;
        this.BuildPageDescription = ac.BuildPagesText;
        // A missing storage mode leaves artifactUsage null, so it is dropped from the JSON instead
        // of being written as an empty value.
        this.ArtifactUsage = ac.ArtifactStorageMode?.ToString();
        this.ArtifactAssetDirectory = ac.ArtifactAssetSourceId;
    }
    /// <summary>
    /// Every property is nullable, so any that a caller leaves unset is simply left out of the
    /// serialized object.
    /// </summary>
    [JsonProperty("id")] public int? Id { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("groupName")] public string? GroupName { get; set; }
    [JsonProperty("active")] public bool? Active { get; set; }
    [JsonProperty("buildNumberScheme")] public string? BuildNumberScheme { get; set; }
    [JsonProperty("releaseUsage")] public string? ReleaseUsage { get; set; }
    [JsonProperty("allowIssues")] public bool? AllowIssues { get; set; }
    [JsonProperty("buildPageDescription")] public string? BuildPageDescription { get; set; }
    [JsonProperty("artifactUsage")] public string? ArtifactUsage { get; set; }
    [JsonProperty("artifactAssetDirectory")] public string? ArtifactAssetDirectory { get; set; }
    [JsonProperty("raft")] public string? Raft {  get; set; }
}
