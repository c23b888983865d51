// Stands in for an outside issue tracker, which these machines can't reach; it is a small tracker of its own and
// imitates no product. It keeps projects (in namespaces), their versions and their issues (with a status and the
// version they belong to) in the JSON file it is given, read at each request and written when a call changes it:
//   {"projects":[{"namespace":"Team","name":"Web","versions":[{"name":"1.0","closed":false}],
//                 "issues":[{"id":"WEB-1","title":"Fix the login","status":"Open","version":"1.0","comments":[]}]}]}
//   IssueTrackerStandIn --data tracker.json [--user U --password P] [--urls http://127.0.0.1:5060]
// With --user, every call under /api must carry those credentials (HTTP basic); the server's "Issue Tracker Stand-in"
// credentials take its URL, user and password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var data = app.Configuration["data"] ?? throw new ArgumentException("--data (the JSON file of projects) is required.");
var user = app.Configuration["user"];
var password = app.Configuration["password"] ?? string.Empty;
var fileLock = new object();

app.Use(async (context, next) =>
{
    if (user != null && context.Request.Path.StartsWithSegments("/api")
        && context.Request.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)))
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsync("The user name or password is wrong.");
        return;
    }

    await next(context);
});

app.MapGet("/", () => "Issue tracker stand-in");
app.MapGet("/api/namespaces", () => Read(root => Projects(root).Select(p => (string)p["namespace"]).Distinct().ToArray()));
app.MapGet("/api/namespaces/{ns}/projects", (string ns) => Read(root => Projects(root).Where(p => (string)p["namespace"] == ns).Select(p => (string)p["name"]).ToArray()));
app.MapGet("/api/projects/{ns}/{name}", (string ns, string name) => Read(root => Project(root, ns, name) is { } p ? Results.Ok(new { ns, name }) : NotFound(ns, name)));
app.MapGet("/api/projects/{ns}/{name}/versions", (string ns, string name) => Read(root => Project(root, ns, name) is { } p
    ? Results.Ok(Array(p, "versions").Reverse())
    : NotFound(ns, name)));
app.MapPut("/api/projects/{ns}/{name}/versions/{version}", (string ns, string name, string version, JsonObject body) => Change(root =>
{
    if (Project(root, ns, name) is not { } p)
        return NotFound(ns, name);
    var versions = Array(p, "versions");
    var existing = versions.FirstOrDefault(v => (string)v["name"] == version);
    if (existing == null)
        versions.Add(existing = new JsonObject { ["name"] = version });
    existing["closed"] = (bool?)body["closed"] ?? false;
    return Results.Ok(existing.DeepClone());
}));
app.MapGet("/api/projects/{ns}/{name}/issues", (string ns, string name, string version) => Read(root => Project(root, ns, name) is { } p
    ? Results.Ok(Array(p, "issues").Where(i => version == null || (string)i["version"] == version))
    : NotFound(ns, name)));
app.MapPost("/api/projects/{ns}/{name}/issues/{id}/status", (string ns, string name, string id, JsonObject body) => Change(root =>
{
    var issue = Project(root, ns, name) is { } p ? Array(p, "issues").FirstOrDefault(i => (string)i["id"] == id) : null;
    if (issue == null)
        return Results.NotFound($"Issue {id} does not exist in {ns}/{name}.");
    issue["status"] = (string)body["status"];
    if (!string.IsNullOrEmpty((string)body["comment"]))
        Array(issue.AsObject(), "comments").Add((string)body["comment"]);
    return Results.Ok(issue.DeepClone());
}));

app.Run();

T Read<T>(Func<JsonObject, T> read)
{
    lock (fileLock)
        return read(Load());
}
IResult Change(Func<JsonObject, IResult> change)
{
    lock (fileLock)
    {
        var root = Load();
        var result = change(root);
        File.WriteAllText(data, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return result;
    }
}
JsonObject Load() => File.Exists(data) ? JsonNode.Parse(File.ReadAllText(data)).AsObject() : new JsonObject();
static IEnumerable<JsonObject> Projects(JsonObject root) => Array(root, "projects").Cast<JsonObject>();
static JsonObject Project(JsonObject root, string ns, string name) => Projects(root).FirstOrDefault(p => (string)p["namespace"] == ns && (string)p["name"] == name);
static JsonArray Array(JsonObject parent, string name) => parent[name] as JsonArray ?? (JsonArray)(parent[name] = new JsonArray());
static IResult NotFound(string ns, string name) => Results.NotFound($"Project {ns}/{name} does not exist.");
