namespace Privobex.Docker
{
    /// <summary>Which docker command-line program a <see cref="DockerClient"/> runs on the server.</summary>
    public enum DockerClientType
    {
        /// <summary>The docker program found on the server's path.</summary>
        Default,
        /// <summary>The docker program of a Linux server.</summary>
        Linux,
        /// <summary>docker.exe of a Windows server.</summary>
        Windows,
        /// <summary>The docker program inside the Windows Subsystem for Linux (run through wsl.exe).</summary>
        Wsl
    }
}
