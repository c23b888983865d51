using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Xunit;

namespace BuildMaster.Core.Tests.Variables;

[Collection("Database")]
public sealed class VariableEvaluationContextTests : IAsyncLifetime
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
    public async Task GivenVariablesComeBeforeConfigurationAndTheSigilMustMatch()
    {
        DB.Variables_CreateOrUpdateVariable("Target", "S", Encoding.UTF8.GetBytes("web1"));
        DB.Variables_CreateOrUpdateVariable("Port", "S", Encoding.UTF8.GetBytes("80"));
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(), [new BuildMasterVariable("Port", "8080", BuildMasterVariableScope.Instance, false)]);

        Assert.Equal("http://web1:8080/", (await ProcessedString.Parse("http://$Target:$Port/").EvaluateValueAsync(context)).AsString());
        Assert.Null(context.TryGetVariableValue(new RuntimeVariableName("Target", RuntimeValueType.Vector)));
    }
}
