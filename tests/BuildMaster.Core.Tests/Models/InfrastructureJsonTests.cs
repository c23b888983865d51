/*
 * Checks the infrastructure JSON models without a database. A sample document with one server,
 * environment and role is parsed, validated, compared after a round trip, and then altered so that
 * validation and agent creation fail. A second test shows how an update merges with an existing
 * server's settings.
 */
using System;
using Newtonsoft.Json;
using Privobex.BuildMaster.Infrastructure;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

public class InfrastructureJsonTests
{
    private const string Json = """
        {"servers":[{"name":"web1","serverType":"ssh","hostName":"10.0.0.5","environments":["Prod"],"roles":["web"],"variables":{"Path":"/srv","Pw":{"value":"x","sensitive":true}}}],
         "environments":[{"name":"Prod","parentName":null}],
         "roles":[{"name":"web"}]}
        """;

    [Fact]
    public void ImportValidationFindsUnknownNamesAndEqualityFollowsContent()
    {
        var model = JsonConvert.DeserializeObject<AllInfrastructureJsonModel>(Json);
        model.ValidateForImport();
        // A parentName given as null still counts as explicitly set, as distinct from an absent
        // field.
        Assert.True(model.Environments[0].ParentEnvironmentSet);
        // Pw is an object value with sensitive set to true, while Path stays a plain string.
        Assert.True(model.Servers[0].Variables["Pw"].Sensitive);
        Assert.Contains("SshAgent", model.Servers[0].GetAgentXml());

        // ToString is expected to emit JSON that parses back into an equal model with an equal
        // hash code.
        var copy = JsonConvert.DeserializeObject<AllInfrastructureJsonModel>(model.ToString());
        Assert.Equal(model, copy);
        Assert.Equal(model.GetHashCode(), copy.GetHashCode());

        copy.Servers[0].Roles = ["db"];
        Assert.NotEqual(model, copy);
        // Validation names the role that the document does not define.
        Assert.Contains("db", Assert.Throws<InvalidOperationException>(copy.ValidateForImport).Message);

        copy.Servers[0].ServerType = "telnet";
        // An unsupported server type cannot produce agent XML.
        Assert.Throws<InvalidOperationException>(() => copy.Servers[0].GetAgentXml());
    }

    [Fact]
    public void AnUpdatedServerKeepsWhatItsJsonGivesAndTakesTheRestFromTheExistingServer()
    {
        var existing = new ServerJsonModel { ServerType = "ssh", HostName = "10.0.0.5", Port = 22, CredentialsName = "deploy", TempPath = "/tmp/bm" };
        var update = new ServerJsonModel { Name = "web1", HostName = "10.0.0.6" };

        // Fields the update leaves unset are taken from the existing server, while fields it sets,
        // such as the host name, win.
        update.SetDefaultAgentConfig(existing);

        Assert.Equal("10.0.0.6", update.HostName);
        Assert.Equal(("ssh", (int?)22, "deploy", "/tmp/bm"), (update.ServerType, update.Port, update.CredentialsName, update.TempPath));
        Assert.Contains("SshAgent", update.GetAgentXml());
    }
}
