/*
 * Kinds of change a single entry can show between two Git trees.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Git
{
    public enum TreeEntryChangeStatus
    {
        Unmodified,
        Added,
        Deleted,
        Modified,
        TypeChanged,
    }
}
