using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.Git;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The pages of connections, credentials and infrastructure, behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class ConnectionsAndInfrastructurePagesTests(TestHost host)
    {
        [Fact]
        public async Task EnvironmentsAreCreatedListedAndADuplicateNameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "Staging");
            await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "Production");
            var duplicate = await (await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "staging ")).Content.ReadAsStringAsync();

            Assert.Contains("Environments must have a unique name", duplicate);
            var list = await client.GetStringAsync(ListEnvironmentsPage.BuildUrl());
            Assert.Contains("Staging", list);
            Assert.Contains("Production", list);
            Assert.Single(DB.Environments_GetEnvironments(), e => e.Environment_Name.Equals("staging", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public async Task CredentialsAreCreatedAndListedAndANameIsRequired()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            var create = EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), ApplicationId.Global);

            await TestHost.PostBackAsync(client, create, "Save Credential", "deployer", "secret1", "Deployer");
            await TestHost.PostBackAsync(client, create, "Save Credential", "reader", "secret2", "Reader");
            var unnamed = await TestHost.PostBackAsync(client, create, "Save Credential", "nobody", "secret3", "");

            Assert.NotEqual(HttpStatusCode.Redirect, unnamed.StatusCode);
            var list = await client.GetStringAsync(ListSecureCredentialsPage.BuildUrl(ApplicationId.Global));
            Assert.Contains("Deployer", list);
            Assert.Contains("Reader", list);
            Assert.Equal(["Deployer", "Reader"], DB.Credentials_GetCredentials().Select(c => c.Credential_Name).Where(n => n is "Deployer" or "Reader" or "").Order());
        }
    }
}
