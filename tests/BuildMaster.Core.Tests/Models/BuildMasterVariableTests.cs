/*
 * Checks variable cascading: one name is defined globally and at environment, server and
 * application scope, and a context naming more scopes picks the most specific definition. The
 * assertions fix the order as server over environment over application over global, with supplied
 * pipeline stage variables above them all. Names match regardless of case, and a value flagged for
 * evaluation has its variable references resolved in the same context.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

[Collection("Database")]
public sealed class BuildMasterVariableTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        ApplicationCache.Invalidate();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void TheMostSpecificDefinitionWinsAndValuesAreEvaluated()
    {
        int server = DB.Servers_CreateOrUpdateServer("web1", null).Value;
        int env = DB.Environments_CreateOrUpdateEnvironment("Prod", null, null, null, null).Value;
        int app = new DB.Context().Applications_CreateApplication("App", "MajorMinor", "Sequential").Value;
        // Local helper that writes a UTF-8 string variable at whichever scope ids are given;
        // evaluate becomes the indicator through a cast.
        void set(string name, string value, int? envId = null, int? serverId = null, int? appId = null, bool evaluate = false)
            => DB.Variables_CreateOrUpdateVariable(name, "S", Encoding.UTF8.GetBytes(value), envId, null, serverId, null, appId, EvaluateVariables_Indicator: (YNIndicator)evaluate);

        set("Target", "global");
        set("Target", "prod", envId: env);
        set("Target", "web1", serverId: server);
        set("Target", "app", appId: app);
        set("Url", "http://$Target/", evaluate: true);

        var onServer = new SimpleBuildMasterContext(applicationId: app, environmentId: env, serverId: server);
        // A lowercase lookup still finds Target, and the server definition wins over the
        // environment and application ones.
        Assert.Equal("web1", BuildMasterVariable.GetCascadedVariable("target", onServer, true, null, true).Value.AsString());
        // Without a server, the environment value outranks the application value.
        Assert.Equal("prod", BuildMasterVariable.GetCascadedVariable("Target", new SimpleBuildMasterContext(applicationId: app, environmentId: env), true, null, true).Value.AsString());
        Assert.Equal("app", BuildMasterVariable.GetCascadedVariable("Target", new SimpleBuildMasterContext(applicationId: app), true, null, true).Value.AsString());
        Assert.Equal("global", BuildMasterVariable.GetCascadedVariable("Target", new SimpleBuildMasterContext(), true, null, true).Value.AsString());
        // Url is evaluated in the server context, so $Target resolves to web1.
        Assert.Equal("http://web1/", BuildMasterVariable.GetCascadedVariable("Url", onServer, true, null, true).Value.AsString());

        var deployment = new[] { new BuildMasterVariable("Target", "pinned", BuildMasterVariableScope.PipelineStage, false) };
        // A supplied pipeline stage variable overrides every database scope.
        Assert.Equal("pinned", BuildMasterVariable.GetCascadedVariable("Target", onServer, true, deployment, true).Value.AsString());
        // Four definitions are visible from the full context: global, environment, server and
        // application.
        Assert.Equal(4, BuildMasterVariable.GetVariablesAccessibleFromScope(onServer, "Target").Count());
        // An unknown name gives null rather than throwing.
        Assert.Null(BuildMasterVariable.GetCascadedVariable("Missing", onServer, true, null, true));
    }
}
