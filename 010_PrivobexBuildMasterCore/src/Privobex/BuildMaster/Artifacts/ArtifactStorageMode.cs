namespace Privobex.BuildMaster.Artifacts;

/// <summary>
/// Where build artifacts are kept (the system setting, which an application may override).
/// </summary>
public enum ArtifactStorageMode
{
    Disabled,
    FileSystem,
    ProGetAssetDirectory,
    Database,
    /// <summary>No new artifacts, but those already stored on disk can still be read.</summary>
    ReadOnly
}
