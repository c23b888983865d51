using System;

namespace Privobex.Docker
{
    /// <summary>A container on a docker host, as listed by <see cref="DockerClient.GetContainersAsync"/>.</summary>
    public sealed class ContainerInfo
    {
        public string Name { get; init; }
        public string Image { get; init; }
        /// <summary>The registry digest (sha256:…) of the container's image; null when the image came from no registry.</summary>
        public string Digest { get; init; }
        /// <summary>created, running, paused, restarting, removing, exited or dead.</summary>
        public string State { get; init; }
        /// <summary>The status text docker shows, such as "Up 3 hours".</summary>
        public string Status { get; init; }
        public DateTimeOffset CreatedDate { get; init; }
    }
}
