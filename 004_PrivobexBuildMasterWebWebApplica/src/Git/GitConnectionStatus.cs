/*
 * Result of a Git connection check, separating remote errors from local ones.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Git
{
    internal enum GitConnectionStatus
    {
        Unknown,
        OK,
        RemoteError,
        LocalError
    }
}
