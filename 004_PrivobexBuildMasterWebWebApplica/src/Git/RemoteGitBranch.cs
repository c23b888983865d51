/*
 * Positional record pairing a remote Git branch name with its object hash, compared by value.
 */
using Privobex.Extensibility.Git;

namespace Privobex.BuildMaster.Web.WebApplication.Git
{
    public record RemoteGitBranch
    (
        string Name,
        GitObjectId Hash
    );
}
