// Stands in for the repository push webhook of the PrivobexCore extension: a git host posts a push to
// /api/hooks/<name> with the hook's secret token in the X-Hook-Token header and a JSON body naming the pushed ref and
// commit ({"ref": "refs/heads/main", "after": "<commit hash>"}); it does what the hook's page set up: a build of the
// hook's application for the branch (in its latest active release, deployed to the first stage when it may be; with
// $Branch and $CommitHash when the page asks for them), or the hook's script run for the branch.
using System.ComponentModel;
using System.Text.Json;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Webhooks;
using Privobex.Data;
using Privobex.Web;

namespace ExtensionStandIn.PrivobexCore.Webhooks;

[DisplayName("Git Push")]
[Description("Creates a build of the application (or runs a script) for the branch that a git host reports pushed.")]
public sealed class GitPushWebhook : Webhook
{
    public override async Task ProcessRequestAsync(AhHttpContext context, Webhooks_Extended webhook)
    {
        var request = context.Request.NativeRequest;
        if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(405, "A push is posted.");
        if (string.IsNullOrEmpty(this.SecretToken) || request.Headers["X-Hook-Token"] != this.SecretToken)
            throw new HttpException(403, "The hook's secret token was not given in X-Hook-Token.");

        string gitRef, commit;
        try
        {
            using var payload = await JsonDocument.ParseAsync(request.Body, cancellationToken: context.CancellationToken).ConfigureAwait(false);
            gitRef = payload.RootElement.GetProperty("ref").GetString();
            commit = payload.RootElement.TryGetProperty("after", out var after) ? after.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new HttpException(400, "The push is not JSON with the pushed \"ref\": " + ex.Message);
        }

        if (gitRef?.StartsWith("refs/heads/", StringComparison.Ordinal) != true)
            throw new HttpException(400, $"Only pushes of branches make builds, not of \"{gitRef}\".");
        var branch = gitRef["refs/heads/".Length..];

        using var db = new DB.Context();
        int? executionId = null;
        int? buildId = null;
        if (!string.IsNullOrEmpty(webhook.Plan_Name))
        {
            executionId = await db.Executions_CreateBuildTriggerExecutionAsync(webhook.Plan_Name, webhook.Application_Id, null, null, BuildMasterConfig.Service.HighAvailabilityMode ? YNIndicator.Yes : YNIndicator.No, branch).ConfigureAwait(false);
        }
        else
        {
            if (webhook.Application_Id == null)
                throw new HttpException(400, $"Webhook {webhook.Webhook_Name} creates builds and has no application.");

            var variables = webhook.CreateVariables_Indicator ? new Dictionary<string, string> { ["Branch"] = branch, ["CommitHash"] = commit ?? string.Empty } : null;
            var release = db.Releases_GetReleasesSlim(webhook.Application_Id, "Active").OrderByDescending(r => r.Release_Sequence).FirstOrDefault()
                ?? throw new HttpException(400, $"Application {webhook.Application_Name} has no active release to build in.");
            var build = await BuildModel.CreateBuildAsync(webhook.Application_Id, release.Release_Number, null, release.Pipeline_Name, variables, db).ConfigureAwait(false);
            buildId = build.BuildId;
            var stage = build.Pipeline?.Stages.FirstOrDefault()?.Name;
            if (stage != null && await build.CanPromoteAsync(stage).ConfigureAwait(false))
                executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync(stage).ConfigureAwait(false)).ConfigureAwait(false);
        }

        context.Response.ContentType = "application/json";
        context.Response.Write(JsonSerializer.Serialize(new { branch, commit, buildId, executionId }));
    }
}
