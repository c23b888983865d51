/*
 * Checks how raft item ids are parsed from names relative to an application and from their full
 * string form, and which names parsing refuses.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

public class RaftItemIdTests
{
    [Fact]
    public void AppRelativeNamesRoundTrip()
    {
        var app = new ApplicationId(7);

        // A bare name binds to the given application and the default raft.
        var own = RaftItemId.Parse(RaftItemType.Pipeline, app, "Release");
        Assert.Equal(app, own.ApplicationId);
        Assert.True(own.RaftId.IsDefault);
        Assert.Equal("Release", own.ToAppRelativeId(app));

        // The "global::" prefix binds the id to the global scope, so it reads back bare only from
        // the global scope itself, and it never equals the application's own id.
        var global = RaftItemId.Parse(RaftItemType.Pipeline, app, "global::Release");
        Assert.True(global.ApplicationId.IsGlobal);
        Assert.Equal("global::Release", global.ToAppRelativeId(app));
        Assert.Equal("Release", global.ToAppRelativeId(ApplicationId.Global));
        Assert.NotEqual(own, global);
    }

    [Fact]
    public void FullFormRoundTripsAndBadNamesAreRefused()
    {
        var id = new RaftItemId(RaftId.DefaultRaftId, new ApplicationId(3), RaftItemType.Script, "folder/Build");
        Assert.Equal(id, RaftItemId.Parse(id.ToString()));

        // TryParse returns null rather than throwing for an empty name, too many "::" parts, an
        // empty path segment or free text.
        Assert.Null(RaftItemId.TryParse(RaftItemType.Script, new ApplicationId(3), ""));
        Assert.Null(RaftItemId.TryParse(RaftItemType.Script, new ApplicationId(3), "a::b::c::d"));
        Assert.Null(RaftItemId.TryParse(RaftItemType.Script, new ApplicationId(3), "folder//Build"));
        Assert.Null(RaftItemId.TryParse("not an id"));
    }
}
