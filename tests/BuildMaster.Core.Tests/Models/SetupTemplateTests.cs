/*
 * Builds setup templates from JSON, stores each as persisted-object XML in a SetupTemplates row,
 * and reads it back with TryCreate. The tests check the kinds of settings, the configuration flags
 * and the version ranges of required extensions after that round trip.
 */
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.SetupTemplates.Settings;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

public class SetupTemplateTests
{
    [Fact]
    public void JsonTemplatesAreStoredWithTheirKindsOfSettings()
    {
        // The setting kind is read from either "Type" or "type" and picks VariableSetting or
        // PlanSetting. DisplayScripts, which the JSON leaves out, reads back as null rather than
        // false.
        var template = SetupTemplate.CreateFromJson("""
            {"Title":"Web App","Settings":[{"Type":"Variable","VariableName":"Port","InitialValue":"80"},{"type":"Plan","PlanName":"Deploy","RequiresEdit":true,"Optional":true}],
             "Configuration":{"DisplayIssues":false}}
            """);

        var stored = SetupTemplate.TryCreate(new SetupTemplates { SetupTemplate_Configuration = template.SerializeToPersistedObjectXml() });

        Assert.Equal("Web App", stored.Title);
        Assert.Equal("80", Assert.IsType<VariableSetting>(stored.Settings[0]).InitialValue);
        Assert.True(Assert.IsType<PlanSetting>(stored.Settings[1]).RequiresEdit);
        Assert.False(stored.Configuration.DisplayIssues);
        Assert.Null(stored.Configuration.DisplayScripts);

        // An unknown setting type throws while reading the JSON, whereas TryCreate returns null
        // for XML it cannot read.
        Assert.Throws<JsonSerializationException>(() => SetupTemplate.CreateFromJson("""{"Settings":[{"Type":"Nothing"}]}"""));
        Assert.Null(SetupTemplate.TryCreate(new SetupTemplates { SetupTemplate_Configuration = "<not xml" }));
    }

    [Fact]
    public void RequiredExtensionsAreStoredAndApplyOnlyInTheirVersionRange()
    {
        var template = SetupTemplate.CreateFromJson("""{"ExtensionsRequired":[{"Name":"Docker","MinimumVersion":"7.0"},{"Name":"Old","MaximumVersion":"6.2.5"}]}""");
        var stored = SetupTemplate.TryCreate(new SetupTemplates { SetupTemplate_Configuration = template.SerializeToPersistedObjectXml() });

        var version = new System.Version(7, 1);
        // At 7.1, Docker's minimum of 7.0 is met, while Old's maximum of 6.2.5 leaves it out.
        Assert.Equal(["Docker"], stored.ExtensionsRequired.Where(e => e.VersionInRange(version)).Select(e => e.Name));
        // Both bounds are inclusive: 6.2.5 itself is in Old's range, while 6.9 falls below
        // Docker's minimum of 7.0.
        Assert.True(stored.ExtensionsRequired[1].VersionInRange(new System.Version(6, 2, 5)));
        Assert.False(stored.ExtensionsRequired[0].VersionInRange(new System.Version(6, 9)));
    }
}
