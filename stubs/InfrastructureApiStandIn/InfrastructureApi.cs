// Stands in for the infrastructure API of another instance of the server (/api/infrastructure/<entry-type>/list), which
// the service's infrastructure sync reads; that API's pages are not in this build. It serves the infrastructure JSON held
// in a file ({"servers": [...], "environments": [...], "roles": [...]}, the shape of the whole model), read anew on
// every request: "all" gives the whole of it, "servers", "environments" and "roles" their part. As the real API does,
// it wants the API key in the X-ApiKey header (or a "key" query argument) and takes GET and POST.
//   InfrastructureApiStandIn --file infrastructure.json --api-key <key> [--urls http://127.0.0.1:5057]
//   point the server at it with a "BuildMaster Server" secure resource (ServerUrl http://127.0.0.1:5057, token
//   credentials holding the key) named in the setting InfrastructureSync.SecureResourceName
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace InfrastructureApiStandIn;

public static class InfrastructureApi
{
    public static Task Main(string[] args)
    {
        string Arg(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var (file, key) = (Arg("--file"), Arg("--api-key"));
        if (file == null || string.IsNullOrEmpty(key))
        {
            Console.Error.WriteLine("usage: InfrastructureApiStandIn --file <infrastructure.json> --api-key <key> [--urls http://127.0.0.1:5057]");
            return Task.CompletedTask;
        }

        return Create(file, key, args).RunAsync();
    }

    /// <summary>The stand-in's web application, serving <paramref name="file"/> to callers with <paramref name="apiKey"/>; not yet started.</summary>
    public static WebApplication Create(string file, string apiKey, params string[] args)
    {
        var app = WebApplication.Create(args);
        app.MapMethods("/api/infrastructure/{entryType}/list", ["GET", "POST"], async (HttpContext context, string entryType) =>
        {
            var key = context.Request.Headers["X-ApiKey"].FirstOrDefault() ?? context.Request.Query["key"].FirstOrDefault();
            if (string.IsNullOrEmpty(key))
                return Results.Text("An API key is required to view or update infrastructure.", statusCode: 403);
            if (key != apiKey)
                return Results.Text("The specified API key was not found in the system.", statusCode: 403);

            var all = JsonNode.Parse(await File.ReadAllTextAsync(file))!;
            JsonNode result = entryType.ToLowerInvariant() switch
            {
                "all" => all,
                "servers" or "environments" or "roles" => all[entryType.ToLowerInvariant()] ?? new JsonArray(),
                _ => null
            };

            return result == null
                ? Results.Text("Invalid \"entry-type\" in URL.", statusCode: 400)
                : Results.Text(result.ToJsonString(), "application/json");
        });
        return app;
    }
}
