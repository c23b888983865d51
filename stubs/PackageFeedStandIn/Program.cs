// Stands in for a feed of universal packages, which these machines can't reach (the application templates feed that
// ProGetClient.DefaultTemplatesFeedUrl names, or a feed that backups go to): it serves the .upack files of a folder
// over the feed API that 010's UniversalFeedClient calls, and stores the packages uploaded to it in the folder.
//   GET versions?group=&name=&count=   GET search?term=   GET download/<group/>name/version   PUT upload
//   PackageFeedStandIn --folder <dir> [--urls http://127.0.0.1:5056]
//   point a package source at it: a "Universal Package Feed" secure resource (named Templates for the templates) with
//   FeedUrl http://127.0.0.1:5056/
// With --sca <dir> it also stands in for the package server's SCA API, which the build's Packages & Dependencies tab
// asks through ProGet credentials whose URL is the stand-in's: a build of a project is <dir>/<project>/<version>.json
// (project, version, viewBuildUrl, packages: [{purl, compliance: {result, detail}}]), its issues
// <dir>/<project>/<version>.issues.json ([{purl, number, title, resolved}]).
//   GET api/sca/projects   GET api/sca/builds?project=&version=   GET api/sca/issues?project=&version=
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Privobex.UPack;
using Privobex.UPack.Net;

var builder = WebApplication.CreateBuilder(args);
var folder = builder.Configuration["folder"] ?? throw new ArgumentException("Give the folder of packages with --folder <dir>.");
var feed = new UniversalFeedClient(folder);
var app = builder.Build();

app.MapGet("/versions", async (HttpContext context) =>
{
    var q = context.Request.Query;
    UniversalPackageId id = q.ContainsKey("group") || q.ContainsKey("name") ? new UniversalPackageId(q.ContainsKey("group") ? q["group"].ToString() : "*", q["name"].ToString()) : null;
    int? count = int.TryParse(q["count"], out var n) ? n : null;
    return Results.Text(ToJson(await feed.ListPackageVersionsAsync(id, false, count, context.RequestAborted)), "application/json");
});

app.MapGet("/search", async (string term, HttpContext context) =>
    Results.Text(ToJson(await feed.SearchPackagesAsync(term, context.RequestAborted)), "application/json"));

app.MapGet("/download/{**path}", async (string path, HttpContext context) =>
{
    int slash = path.LastIndexOf('/');
    var version = slash > 0 ? UniversalPackageVersion.TryParse(path[(slash + 1)..]) : null;
    if (version == null)
        return Results.NotFound();

    var stream = await feed.GetPackageStreamAsync(UniversalPackageId.Parse(path[..slash]), version, context.RequestAborted);
    return stream == null ? Results.NotFound() : Results.Stream(stream, "application/zip");
});

app.MapPut("/upload", async (HttpContext context) =>
{
    try
    {
        await feed.UploadPackageAsync(context.Request.Body, context.RequestAborted);
        return Results.Created();
    }
    catch (System.IO.InvalidDataException ex)
    {
        return Results.BadRequest(ex.Message);
    }
});

var sca = builder.Configuration["sca"];
app.MapGet("/api/sca/projects", () => sca == null ? Results.NotFound()
    : Results.Text(new JsonArray(System.IO.Directory.GetDirectories(sca).Select(d => (JsonNode)new JsonObject { ["name"] = System.IO.Path.GetFileName(d) }).ToArray()).ToJsonString(), "application/json"));
app.MapGet("/api/sca/builds", (string project, string version) => ScaFile(project, version + ".json"));
app.MapGet("/api/sca/issues", (string project, string version) => ScaFile(project, version + ".issues.json"));

app.Run();

IResult ScaFile(string project, string name)
{
    var path = sca == null ? null : System.IO.Path.Combine(sca, System.IO.Path.GetFileName(project), System.IO.Path.GetFileName(name));
    return path != null && System.IO.File.Exists(path) ? Results.Text(System.IO.File.ReadAllText(path), "application/json") : Results.NotFound();
}

static string ToJson(IEnumerable<RemoteUniversalPackageVersion> versions) => new JsonArray(versions.Select(v => (JsonNode)new JsonObject
{
    ["group"] = v.Group,
    ["name"] = v.Name,
    ["version"] = v.Version.ToString(),
    ["title"] = v.Title,
    ["description"] = v.Description,
    ["icon"] = v.Icon,
    ["tags"] = new JsonArray(v.Tags.Select(t => (JsonNode)t).ToArray())
}).ToArray()).ToJsonString();
