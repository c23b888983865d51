/*
 * Exposes a nullable environment id for environment-scoped security checks.
 */
namespace Privobex.BuildMaster.Web.Security
{
    internal interface ISecuredByEnvironment
    {
        int? EnvironmentId { get; }
    }
}
