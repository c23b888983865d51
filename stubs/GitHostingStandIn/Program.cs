// Stands in for a Git hosting service, which these machines lack: the Git service of the stand-in extension
// (PrivobexCore, GitServices/) lists its namespaces and repositories, clones and fetches them, and lists and opens pull
// requests (Git::Create-PullRequest). The repositories are bare repositories in a folder, <folder>/<namespace>/<name>.git,
// served over git's smart HTTP protocol by Debian's git http-backend (package git) at /<namespace>/<name>.git; a
// repository's pull requests are kept in its folder, in pull-requests.json.
//   GitHostingStandIn --folder <folder> [--user U --password P] [--urls http://127.0.0.1:5061]
// With --user, every call but GET / needs that user's basic authentication (else 401).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var folder = Path.GetFullPath(app.Configuration["folder"] ?? throw new ArgumentException("--folder (a folder of <namespace>/<name>.git bare repositories) is required."));
var user = app.Configuration["user"];
var password = app.Configuration["password"];
const string HttpBackend = "/usr/lib/git-core/git-http-backend";
var pullRequestsLock = new object();

app.Use(async (context, next) =>
{
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    if (user != null && context.Request.Path != "/" && context.Request.Headers.Authorization != expected)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"git\"";
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/", () => "Git hosting stand-in");
app.MapGet("/api/namespaces", () => Directory.GetDirectories(folder).Select(Path.GetFileName).Order());
app.MapGet("/api/namespaces/{ns}/repositories", (string ns) => Directory.Exists(Path.Combine(folder, Path.GetFileName(ns)))
    ? Results.Ok(Directory.GetDirectories(Path.Combine(folder, Path.GetFileName(ns)), "*.git").Select(d => Path.GetFileNameWithoutExtension(d)).Order().ToArray())
    : Results.NotFound());
app.MapGet("/api/repositories/{ns}/{name}/pulls", (string ns, string name, bool? all) => Repository(ns, name) is { } repo
    ? Results.Ok(ReadPullRequests(repo).Where(p => all == true || !p.Closed))
    : Results.NotFound());
// Creating a pull request here only checks that both branches exist and appends the record with
// the next Id by count (two stored gives "3"); nothing compares, reviews or merges the branches as
// a hosting service would.
app.MapPost("/api/repositories/{ns}/{name}/pulls", (string ns, string name, PullRequest request) =>
{
    if (Repository(ns, name) is not { } repo)
        return Results.NotFound();
    foreach (var branch in new[] { request.FromBranch, request.ToBranch })
    {
        if (string.IsNullOrEmpty(branch) || Git(repo, "rev-parse", "--verify", "-q", "refs/heads/" + branch) != 0)
            return Results.BadRequest($"The repository has no branch \"{branch}\".");
    }
    lock (pullRequestsLock)
    {
        var pulls = ReadPullRequests(repo);
        var created = request with { Id = (pulls.Count + 1).ToString(), Closed = false };
        pulls.Add(created);
        File.WriteAllText(Path.Combine(repo, "pull-requests.json"), JsonSerializer.Serialize(pulls));
        return Results.Ok(created);
    }
});
app.Map("/{ns}/{name}.git/{**rest}", async (HttpContext context, string ns, string name, string rest) =>
{
    if (Repository(ns, name) is null)
    {
        context.Response.StatusCode = 404;
        return;
    }
    await HttpBackendAsync(context, $"/{Path.GetFileName(ns)}/{Path.GetFileName(name)}.git/{rest}");
});

app.Run();

string Repository(string ns, string name)
{
    var dir = Path.Combine(folder, Path.GetFileName(ns), Path.GetFileName(name) + ".git");
    return Directory.Exists(dir) ? dir : null;
}
static List<PullRequest> ReadPullRequests(string repo)
{
    var file = Path.Combine(repo, "pull-requests.json");
    return File.Exists(file) ? JsonSerializer.Deserialize<List<PullRequest>>(File.ReadAllText(file)) : [];
}
static int Git(string repo, params string[] args)
{
    using var process = Process.Start(new ProcessStartInfo("git", ["--git-dir", repo, .. args]) { RedirectStandardOutput = true, RedirectStandardError = true });
    process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return process.ExitCode;
}

// Runs git http-backend as a CGI program for the request: the request's body on its input, its headers and body the response.
async Task HttpBackendAsync(HttpContext context, string pathInfo)
{
    var request = context.Request;
    var start = new ProcessStartInfo(HttpBackend) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    start.Environment["GIT_PROJECT_ROOT"] = folder;
    start.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
    start.Environment["PATH_INFO"] = pathInfo;
    start.Environment["REQUEST_METHOD"] = request.Method;
    start.Environment["QUERY_STRING"] = request.QueryString.HasValue ? request.QueryString.Value[1..] : "";
    start.Environment["CONTENT_TYPE"] = request.ContentType ?? "";
    start.Environment["REMOTE_USER"] = user ?? "anonymous";
    start.Environment["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "";
    if (request.ContentLength is { } length)
        start.Environment["CONTENT_LENGTH"] = length.ToString();
    if (request.Headers.ContentEncoding.Count > 0)
        start.Environment["HTTP_CONTENT_ENCODING"] = request.Headers.ContentEncoding.ToString();
    if (request.Headers.TryGetValue("Git-Protocol", out var protocol))
        start.Environment["GIT_PROTOCOL"] = protocol.ToString();

    using var process = Process.Start(start);
    var input = Task.Run(async () =>
    {
        await request.Body.CopyToAsync(process.StandardInput.BaseStream);
        process.StandardInput.Close();
    });
    var errors = process.StandardError.ReadToEndAsync();
    using var output = new MemoryStream();
    await process.StandardOutput.BaseStream.CopyToAsync(output);
    await input;
    await process.WaitForExitAsync();

    var bytes = output.ToArray();
    var end = bytes.AsSpan().IndexOf("\r\n\r\n"u8) is var crlf and >= 0 ? (crlf, 4) : (bytes.AsSpan().IndexOf("\n\n"u8), 2);
    if (end.Item1 < 0)
    {
        context.Response.StatusCode = 500;
        await context.Response.WriteAsync("git http-backend: " + await errors);
        return;
    }
    foreach (var line in Encoding.ASCII.GetString(bytes, 0, end.Item1).Split('\n', StringSplitOptions.RemoveEmptyEntries))
    {
        var parts = line.TrimEnd('\r').Split(':', 2);
        if (parts.Length != 2)
            continue;
        if (parts[0].Equals("Status", StringComparison.OrdinalIgnoreCase))
            context.Response.StatusCode = int.Parse(parts[1].Trim().Split(' ')[0]);
        else
            context.Response.Headers.Append(parts[0], parts[1].Trim());
    }
    await context.Response.Body.WriteAsync(bytes.AsMemory(end.Item1 + end.Item2));
}

record PullRequest(string Id, string Title, string FromBranch, string ToBranch, bool Closed);
