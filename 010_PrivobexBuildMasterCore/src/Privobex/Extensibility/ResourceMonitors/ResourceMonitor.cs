using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensibility.ResourceMonitors
{
    /// <summary>
    /// What a monitor is run with: the resource it watches, where its credentials are looked up, and where it logs.
    /// </summary>
    public interface IResourceMonitorContext : ICredentialResolutionContext, ILogSink
    {
        SecureResource Resource { get; }
    }

    /// <summary>
    /// The state of one scope (a branch, a CI scope...) of a watched resource; a change of state triggers a build.
    /// </summary>
    public abstract class ResourceMonitorState
    {
        /// <summary>The state as shown in the list of a monitor's states.</summary>
        public virtual RichDescription GetDescription() => new(this.ToString());
        public abstract override bool Equals(object obj);
        public abstract override int GetHashCode();
    }

    /// <summary>
    /// A branch and the commit it points at.
    /// </summary>
    public sealed class GitBranchState : ResourceMonitorState
    {
        [Serialization.Persistent]
        public string Hash { get; set; }

        /// <summary>
        /// The commit's id as bytes.
        /// </summary>
        public byte[] ToArray() => new Git.GitObjectId(this.Hash).ToArray();

        public override bool Equals(object obj) => obj is GitBranchState other && string.Equals(this.Hash, other.Hash, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Hash ?? string.Empty);
        public override string ToString() => this.Hash;
    }

    /// <summary>
    /// The latest build of a CI project's scope.
    /// </summary>
    public sealed class CILatestBuildState : ResourceMonitorState
    {
        [Serialization.Persistent]
        public string BuildId { get; set; }

        public override bool Equals(object obj) => obj is CILatestBuildState other && this.BuildId == other.BuildId;
        public override int GetHashCode() => this.BuildId?.GetHashCode() ?? 0;
        public override string ToString() => this.BuildId;
    }

    /// <summary>
    /// Watches a secure resource of <see cref="ResourceType"/> (a git repository, a CI project...) for changes that
    /// trigger builds.
    /// </summary>
    public abstract class ResourceMonitor
    {
        public abstract Type ResourceType { get; }
        /// <summary>The display name of <see cref="ResourceType"/> ("Git Repository"), or its type name.</summary>
        public string ResourceTypeDisplayName => this.ResourceType?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.ResourceType?.Name;

        /// <summary>The monitor as shown in lists: its display name, or its type name.</summary>
        public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);

        /// <summary>
        /// The current state of each scope of the resource, by scope name; a monitor that watches no resource has none.
        /// </summary>
        public virtual Task<IReadOnlyDictionary<string, ResourceMonitorState>> GetCurrentStatesAsync(IResourceMonitorContext context, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyDictionary<string, ResourceMonitorState>>(new Dictionary<string, ResourceMonitorState>());
    }
}
