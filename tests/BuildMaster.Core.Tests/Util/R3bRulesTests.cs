using System.Linq;
using Privobex.BuildMaster.Den;
using Privobex.BuildMaster.Util.Files;
using Xunit;

namespace BuildMaster.Core.Tests.Util;

public sealed class R3bRulesTests
{
    [Fact]
    public void Diff_runs_rebuild_both_texts()
    {
        const string oldText = "{\n  \"a\": 1,\n  \"b\": 2\n}";
        const string newText = "{\n  \"a\": 1,\n  \"c\": 3\n}";
        var diffs = Diff.FindDifferences(oldText, newText).ToList();

        Assert.Equal(oldText, string.Concat(diffs.Where(d => d.DifferenceType != TextDifferenceType.Insert).Select(d => d.Text)));
        Assert.Equal(newText, string.Concat(diffs.Where(d => d.DifferenceType != TextDifferenceType.Delete).Select(d => d.Text)));
        Assert.Equal("  \"b\": 2\n", Assert.Single(diffs, d => d.DifferenceType == TextDifferenceType.Delete).Text);
    }

    [Fact]
    public void ExtensionVersion_orders_prerelease_before_release_and_rejects_junk()
    {
        Assert.True(ExtensionVersion.TryParse("3.1.0") > ExtensionVersion.TryParse("3.1.0-rc.1"));
        Assert.True(ExtensionVersion.TryParse("3.10.0") > new System.Version(3, 9, 5));
        Assert.Equal(ExtensionVersion.TryParse("2.0"), ExtensionVersion.TryParse("2.0.0+build"));
        Assert.Null(ExtensionVersion.TryParse("latest"));
        Assert.Null(ExtensionVersion.TryParse("1.2.3.4"));
    }

    [Theory]
    [InlineData("@list", "a", "V", "list")]
    [InlineData("plain", "@(a, b)", "V", "plain")]
    [InlineData("map", "%(a: b)", "M", "map")]
    [InlineData("$x", "@(a)", "S", "x")]
    public void ExtractVariableData_takes_type_from_sigil_then_value(string name, string value, string typeCode, string bareName)
    {
        var result = Privobex.BuildMaster.Util.Variables.ExtractVariableData(name, value);
        Assert.Equal(typeCode, result.VariableTypeCode);
        Assert.Equal(bareName, result.Name.Name);
        Assert.Equal(value, Privobex.PrivobexLib.UTF8Encoding.GetString(result.Value));
    }
}
