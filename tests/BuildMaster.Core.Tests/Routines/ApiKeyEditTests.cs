using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routine that the API key page saves with.</summary>
[Collection("Database")]
public sealed class ApiKeyEditTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>Two keys are made, one is changed; a key text another key has and an id that no key has are refused.</summary>
    [Fact]
    public void KeysAreCreatedAndChangedAndTheirTextStaysUnique()
    {
        int first = DB.ApiKeys_CreateOrUpdateApiKey(null, "k1", "first", "<ApiKey/>");
        int second = DB.ApiKeys_CreateOrUpdateApiKey(null, "k2", null, null);
        Assert.Equal(first, DB.ApiKeys_CreateOrUpdateApiKey(first, "k1b", "changed", "<ApiKey AllowNativeApi=\"True\"/>"));

        Assert.Equal([("k1b", "changed"), ("k2", null)], DB.Context.Default.ApiKeys_GetApiKeys().Select(k => (k.ApiKey_Text, k.ApiKey_Description)));
        Assert.Equal(second, DB.ApiKeys_GetApiKeyByName("k2").ApiKey_Id);
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(() => DB.ApiKeys_CreateOrUpdateApiKey(second, "k1b", null, null)).SqlState);
        Assert.Throws<PostgresException>(() => DB.ApiKeys_CreateOrUpdateApiKey(second + 100, "k3", null, null));
        Assert.Equal(2, DB.Context.Default.ApiKeys_GetApiKeys().Count);
    }
}
