// Stands in for the Azure extension's service principal credentials, which the Azure connection page
// (/secure-credentials/create-azure-service-credentials) makes by this full type name, setting the tenant, the application
// (client) id and the secret, and which the Azure::* stand-ins take as From. This machine has no Azure, so validating
// them logs what was asked and succeeds.
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Extensibility.Azure;

namespace Privobex.Extensions.Azure.Credentials;

[DisplayName("Azure Service Principal")]
[Description("An Azure service principal: a tenant, an application (client) id and its secret.")]
public sealed class AzureServicePrincipal : AzureServiceCredentials
{
    public override ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        this.LogInformation($"Azure application {this.ApplicationId} in tenant {this.ServiceUrl}: this machine has no Azure, so the stand-in takes the credentials unchecked.");
        return ValueTask.FromResult(true);
    }
}
