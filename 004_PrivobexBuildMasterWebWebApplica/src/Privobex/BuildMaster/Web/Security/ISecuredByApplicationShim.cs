/*
 * A variant exposing a nullable int application id instead of ApplicationId.
 */
namespace Privobex.BuildMaster.Web.Security
{
    internal interface ISecuredByApplicationShim
    {
        int? ApplicationId { get; }
    }
}
