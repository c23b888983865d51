/*
 * Streams one build artifact as a zip download. The privilege check runs first, then the build
 * lookup, then the artifact lookup and a check that its file exists. A missing build, artifact or
 * file ends in a 404 before any bytes are sent.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;

/// <summary>Sends a build's artifact (its zip file) as a download, to a user who may view the build.</summary>
[CanonicalUrl("/artifacts/download")]
internal sealed class ArtifactDownloadHandler : SimpleAsyncHandler
{
    public static string BuildUrl(int applicationId, string releaseNumber, string buildNumber, string artifactName) => HttpArgumentProvider.BuildUrl<ArtifactDownloadHandler>(
        new KeyValuePair<string, object>("applicationId", applicationId),
        new KeyValuePair<string, object>("releaseNumber", releaseNumber),
        new KeyValuePair<string, object>("buildNumber", buildNumber),
        new KeyValuePair<string, object>("artifactName", artifactName));

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Application id and artifact name come straight from the query string, so they match the
        // keys that BuildUrl writes.
        var applicationId = AH.ParseInt(context.Request.QueryString["applicationId"]);
        var artifactName = context.Request.QueryString["artifactName"];
        // The check uses only the application id, and it runs before any lookup. A user without
        // view rights is denied before learning whether the build exists.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ViewBuild, applicationId: applicationId);

        // An empty release number becomes null before the lookup.
        var build = DB.Builds_GetBuild(applicationId, AH.NullIf(context.Request.QueryString["releaseNumber"], string.Empty), context.Request.QueryString["buildNumber"])
            ?? throw new HttpException(404, "Build not found.");
        var artifact = await Artifact.GetArtifactAsync(build.Build_Id, artifactName);
        // An artifact record whose file is gone is treated the same as no artifact.
        if (artifact == null || !await artifact.FileExistsAsync(context.CancellationToken))
            throw new HttpException(404, $"Artifact \"{artifactName}\" was not found.");

        // The stream is disposed when the method ends, after the transmit has completed.
        using var stream = File.OpenRead(artifact.FullPath);
        await context.Response.TransmitStreamAsync(stream, artifact.Name + ".zip", "application/zip");
    }
}
