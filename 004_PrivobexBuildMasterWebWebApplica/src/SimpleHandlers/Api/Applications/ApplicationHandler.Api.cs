/*
 * Request bodies for cloning and importing applications, read by Newtonsoft.Json using the
 * lower-camel names given in each JsonProperty. Every member is nullable, so a field missing from
 * the JSON stays null and the handler must choose defaults; ImportHistory and Overwrite use bool?
 * so an omitted flag can be told apart from false.
 */
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications
{
    [JsonObject]
    internal sealed class CloneApplication
    {
        [JsonProperty("name")]
        public string? Name { get; set; }
        [JsonProperty("from")]
        public string? From { get; set; }
        [JsonProperty("raft")] 
        public string? Raft { get; set; }
    }
    [JsonObject]
    internal sealed class ImportApplication
    {
        [JsonProperty("name")]
        public string? Name { get; set; }
        [JsonProperty("packageSource")]
        public string? PackageSource { get; set; }
        [JsonProperty("packageId")]
        public string? PackageId { get; set; }
        [JsonProperty("packageVersion")]
        public string? PackageVersion { get; set; }
        [JsonProperty("importHistory")]
        public bool? ImportHistory { get; set; }
        [JsonProperty("overwrite")]
        public bool? Overwrite { get; set; }
        [JsonProperty("raft")]
        public string? Raft { get; set; }
    }
}
