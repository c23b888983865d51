using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Extensibility.Agents;

namespace Privobex.Docker
{
    /// <summary>A program to run inside a container of <see cref="Image"/>.</summary>
    public sealed class ContainerStartInfo
    {
        /// <summary>The name of the image based service whose image the container runs.</summary>
        public string Image { get; set; }
        /// <summary>Server paths mounted into the container; an empty container path gets a unique one.</summary>
        public IEnumerable<(string oldPath, string newPath, bool readOnly)> Volumes { get; set; }
        /// <summary>The program and arguments run in the container.</summary>
        public RemoteProcessStartInfo StartInfo { get; set; }
        public EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived { get; set; }
        public EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived { get; set; }
    }
}
