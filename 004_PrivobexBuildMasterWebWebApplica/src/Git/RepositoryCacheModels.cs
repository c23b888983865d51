/*
 * Snapshots a git repository's URLs, default branch and connection state with a UTC timestamp, and
 * registers the type with a source-generated System.Text.Json context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Extensibility.Git;

namespace Privobex.BuildMaster.Web.WebApplication.Git;

internal sealed class GitRepositoryAhCache
{
    /// <summary>
    /// Stays at construction time when deserialized JSON omits this property.
    /// </summary>
    public DateTime? LastCached { get; set; } = DateTime.UtcNow;
    public GitRepositoryAhCache()
    {            
    }
    /// <summary>
    /// Leaves ConnectionStatus and ConnectionMessage at their defaults.
    /// </summary>
    public GitRepositoryAhCache(IGitRepositoryInfo info)
    {
        this.BrowseUrl = info.BrowseUrl;
        this.DefaultBranch = info.DefaultBranch;
        this.RepositoryUrl = info.RepositoryUrl;            
    }
    public string RepositoryUrl { get; set; }
    public string BrowseUrl { get; set; }
    public string DefaultBranch { get; set; }
    public GitConnectionStatus ConnectionStatus { get; set; }
    public string ConnectionMessage { get; set; }
}
[JsonSerializable(typeof(GitRepositoryAhCache))]
internal partial class AhCacheJsonContext : JsonSerializerContext
{
}
