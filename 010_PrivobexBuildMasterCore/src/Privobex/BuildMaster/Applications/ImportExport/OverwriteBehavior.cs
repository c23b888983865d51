namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>What an application import does when an application of the same name already exists.</summary>
    public enum OverwriteBehavior
    {
        /// <summary>The default: the existing application is not overwritten.</summary>
        None,
        /// <summary>The restored application gets a new name.</summary>
        RenameRestored,
        /// <summary>The package's configuration is merged into the existing application.</summary>
        Merge,
        /// <summary>The existing application's related data is deleted before the import.</summary>
        DeleteRelatedData,
        /// <summary>The import fails.</summary>
        Fail
    }
}
