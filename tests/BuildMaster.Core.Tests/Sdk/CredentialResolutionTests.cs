/*
 * Checks how stored credentials are found by name for an application. The application's own
 * credential comes first and a global one second, while a "global::" prefix names the global
 * credential directly. A credential of another application is never seen, and the listing for one
 * application shows both the local and the prefixed global entry.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Sdk;

/// <summary>Credentials are found by name: the application's own first, then the global ones; "global::" names a global one.</summary>
[Collection("Database")]
public sealed class CredentialResolutionTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// A minimal application is created through the DB layer, and its new id is returned.
    /// </summary>
    private static int CreateApp(string name) => new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential", null, taskConfigurationXml: "<cfg/>").Value;
    private static void Store(string name, int? appId, string userName)
        => DB.Credentials_CreateOrUpdateCredential(name, null, appId, null, new UsernamePasswordCredentials { UserName = userName }.SerializeToPersistedObjectXml());

    [Fact]
    public void ApplicationCredentialsShadowGlobalOnes()
    {
        int shop = CreateApp("Shop"), other = CreateApp("Other");
        Store("Deploy", null, "global-user");
        Store("Deploy", shop, "shop-user");
        Store("Private", other, "other-user");

        // Null covers both a name that resolves to nothing and a credential of another type.
        string UserOf(string name, int? appId) => (SecureCredentials.TryCreate(name, new CredentialResolutionContext(appId)) as UsernamePasswordCredentials)?.UserName;

        Assert.Equal("shop-user", UserOf("Deploy", shop));
        Assert.Equal("global-user", UserOf("global::Deploy", shop));
        Assert.Equal("global-user", UserOf("Deploy", other));
        // Private belongs to Other, so Shop cannot resolve it.
        Assert.Null(UserOf("Private", shop));

        var listed = SDK.GetCredentials(new CredentialResolutionContext(shop)).Select(c => (c.QualifiedName, c.InstanceType)).OrderBy(c => c.QualifiedName).ToList();
        // Shop's list holds its own Deploy and the global one under its prefixed name; Private is
        // absent.
        Assert.Equal([("Deploy", typeof(UsernamePasswordCredentials)), ("global::Deploy", typeof(UsernamePasswordCredentials))], listed);
    }
}
