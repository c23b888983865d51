using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Docker
{
    /// <summary>A server on which operations run docker commands and programs in containers.</summary>
    public interface IDockerHost
    {
        /// <summary>Where the execution directory is mounted inside a container.</summary>
        string ContainerExecutionDirectory { get; }
        /// <summary>Run docker inside the Windows Subsystem for Linux.</summary>
        bool UseWsl { get; set; }

        Task<int> DockerAsync(string arguments, CancellationToken cancellationToken = default);
        Task DockerLoginAsync(string registry, string userName, string password, CancellationToken cancellationToken = default);
        Task DockerLogoutAsync(CancellationToken cancellationToken = default);
        Task<int> ExecuteInContainerAsync(ContainerStartInfo containerStartInfo, CancellationToken cancellationToken = default);
        bool TryResolveContainerPath(string relativePath, [MaybeNullWhen(false)] out string resolvedPath);
    }
}
