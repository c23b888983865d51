/*
 * Marks an object whose permission scope is a single ApplicationId.
 */
namespace Privobex.BuildMaster.Web.Security
{
    internal interface ISecuredByApplication
    {
        ApplicationId ApplicationId { get; }
    }
}
