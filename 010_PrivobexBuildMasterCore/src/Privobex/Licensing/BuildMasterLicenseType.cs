namespace Privobex.Licensing
{
    /// <summary>The kind of licence that a key grants; Express and Enterprise are the editions that a key is requested for.</summary>
    public enum BuildMasterLicenseType
    {
        Free,
        Trial,
        Production,
        OpenSource,
        Express,
        Enterprise
    }
}
