namespace Privobex.DependencyScan
{
    /// <summary>The kind of project whose dependencies a scan reads (the ProjectType argument of a scan).</summary>
    public enum DependencyScannerType
    {
        DotNet,
        Npm
    }
}
