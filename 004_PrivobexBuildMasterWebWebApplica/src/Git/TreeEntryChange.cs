using LilGit;


namespace Privobex.BuildMaster.Web.WebApplication.Git;

/// <summary>
/// Describes a single file/directory's change between an older commit and newer commit of the repository contents.
/// </summary>
/// <param name="Path">Path of the tree entry being compared between two commits.</param>
/// <param name="CurrentEntry">Tree entry being compared to the older commit.</param>
/// <param name="OldEntry">Tree entry being compared in the older commit.</param>
/// <param name="Additions">Number of lines added.</param>
/// <param name="Deletions">Number of lines deleted.</param>
internal sealed record TreeEntryChange(string Path, GitTreeItem CurrentEntry, GitTreeItem OldEntry, int Additions = 0, int Deletions = 0)
{
    /// <summary>
    /// A null entry stays null and means the path is absent on that side of the comparison.
    /// </summary>
    public TreeEntryChange(string path, GitTreeEntry currentEntry, GitTreeEntry oldEntry, int additions = 0, int deletions = 0) 
        : this(path, Convert(currentEntry), Convert(oldEntry), additions, deletions)
    {
    }
    public TreeEntryChangeStatus Status
    {
        get
        {
            // A missing newer entry means the path was removed.
            if (CurrentEntry is null && OldEntry is not null)
                return TreeEntryChangeStatus.Deleted;
            if (CurrentEntry is not null && OldEntry is null)
                return TreeEntryChangeStatus.Added;
            // Equal ids mean identical content.
            if (CurrentEntry.Id != OldEntry.Id)
                return TreeEntryChangeStatus.Modified;
            return TreeEntryChangeStatus.Unmodified;
        }
    }
    private static GitTreeItem Convert(GitTreeEntry entry)
    {
        if (entry is null)
            return null;
        // The target id is kept as text, and the item counts as a directory when its file mode has
        // the Directory flag.
        return new GitTreeItem(entry.Target.ToString(), entry.Name, entry.FileMode.HasFlag(GitFileMode.Directory), null);
    }
}
