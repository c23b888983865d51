// Stands in for a CI server, which these machines lack: the CI service of the stand-in extension (PrivobexCore,
// CIServers/) lists its projects, their builds, each build's variables and artifacts, and downloads the artifacts.
// It serves them from a folder, read at each request:
//   <folder>/<project>/<build>/               a build of the project, its id and number the folder's name
//   <folder>/<project>/<build>/build.json     optional: {"scope": "main", "status": "success", "date": "2026-01-02T03:04:05Z", "variables": {"A": "1"}}
//   <folder>/<project>/<build>/artifacts/*    the build's artifacts
//   CIServerStandIn --folder <folder> [--user U --password P] [--urls http://127.0.0.1:5060]
// With --user, every call but GET / needs that user's basic authentication (else 401).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var folder = app.Configuration["folder"] ?? throw new ArgumentException("--folder (a folder of projects) is required.");
var user = app.Configuration["user"];
var password = app.Configuration["password"];

app.Use(async (context, next) =>
{
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    if (user != null && context.Request.Path != "/" && context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/", () => "CI server stand-in");
app.MapGet("/api/projects", () => Directory.GetDirectories(folder).Select(Path.GetFileName).Order().Select(p => new { id = p, displayName = p }));
app.MapGet("/api/projects/{project}/builds", (string project, HttpRequest request) =>
{
    var dir = ProjectDir(project);
    if (dir == null)
        return Results.NotFound();
    return Results.Ok(Directory.GetDirectories(dir).Select(b => (Path: b, Info: Read(b))).OrderByDescending(b => b.Info.Date).Select(b => new
    {
        id = Path.GetFileName(b.Path),
        number = Path.GetFileName(b.Path),
        scope = b.Info.Scope,
        status = b.Info.Status,
        date = b.Info.Date,
        url = $"{request.Scheme}://{request.Host}/projects/{project}/builds/{Path.GetFileName(b.Path)}"
    }));
});
app.MapGet("/api/projects/{project}/builds/{build}/variables", (string project, string build) => BuildDir(project, build) is { } dir ? Results.Ok(Read(dir).Variables) : Results.NotFound());
app.MapGet("/api/projects/{project}/builds/{build}/artifacts", (string project, string build) => BuildDir(project, build) is { } dir
    ? Results.Ok(Directory.Exists(Path.Combine(dir, "artifacts")) ? Directory.GetFiles(Path.Combine(dir, "artifacts")).Select(Path.GetFileName).Order().ToArray() : [])
    : Results.NotFound());
app.MapGet("/api/projects/{project}/builds/{build}/artifacts/{name}", (string project, string build, string name) =>
{
    var file = BuildDir(project, build) is { } dir ? Path.Combine(dir, "artifacts", Path.GetFileName(name)) : null;
    return file != null && File.Exists(file) ? Results.File(file, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound();
});
app.MapGet("/projects/{project}/builds/{build}", (string project, string build) => BuildDir(project, build) is { } dir
    ? Results.Text($"Build {build} of {project}: {Read(dir).Status}")
    : Results.NotFound());

app.Run();

string ProjectDir(string project)
{
    var dir = Path.Combine(folder, Path.GetFileName(project));
    return Directory.Exists(dir) ? dir : null;
}
string BuildDir(string project, string build)
{
    var dir = ProjectDir(project) is { } p ? Path.Combine(p, Path.GetFileName(build)) : null;
    return dir != null && Directory.Exists(dir) ? dir : null;
}
static BuildInfo Read(string dir)
{
    var file = Path.Combine(dir, "build.json");
    var info = File.Exists(file) ? JsonSerializer.Deserialize<BuildInfo>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)) : new BuildInfo();
    info.Date ??= Directory.GetLastWriteTimeUtc(dir);
    info.Status ??= "success";
    info.Variables ??= [];
    return info;
}

sealed class BuildInfo
{
    public string Scope { get; set; }
    public string Status { get; set; }
    public DateTime? Date { get; set; }
    public Dictionary<string, string> Variables { get; set; }
}
