/*
 * Builds an administration page that lists build artifacts, filtered by optional query-string
 * values for count, application, release and build. Those values are bound to the page's
 * properties and used in two ways: they feed the artifact query that fills the table, and they
 * narrow the options offered by the dependent drop-downs. Release options need an application, and
 * build options need both an application and a release. A filter control ties each drop-down to
 * the property of the same name, and a banner shows the drop-downs above an info box and the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;

/// <summary>
/// Viewing the page requires the Builds_ManageBuild task, with no application scope. Each row's
/// view link checks that same task again, scoped to the artifact's own application.
/// </summary>
[Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
[Privobex.Web.PageFree.CanonicalUrl("/administration/artifacts/overview")]
[Privobex.Web.PageFree.PageTitle("Artifacts Overview")]
internal sealed class ListArtifactsPage : BuildMasterSimplePage
{
    public static string BuildUrl()
    {
        return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ListArtifactsPage>();
    }

    /// <summary>
    /// Kept as a string rather than an int so that it can hold the literal "all", which removes the
    /// row limit.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public int? ApplicationId { get; set; }
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string ReleaseNumber { get; set; }
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string BuildNumber { get; set; }

    protected override void CreateChildControls()
    {
        // Offers the fixed limits 25 to 1000 plus "all". These values must parse in the Count
        // handling below.
        var countSelect = new SimpleHtml.Select(
            from n in new[] { 25, 50, 100, 250, 500, 1000 }
            select new SimpleHtml.Option(n.ToString()),
            new SimpleHtml.Option("all", "all")
        );
        var appSelect = new Select2()
        {
            Style = "min-width:100px;",
            GetOptionsAsync = (val, ctx) =>
            {
                // Lists only the applications on which the current user may manage builds, so the
                // filter never offers an application the user cannot act on.
                var options = from p in ApplicationCache.GetApplications(false)
                              where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, null, p.Application_Id, null, null)
                              select new SimpleHtml.Option(p.Application_Name, p.Application_Id.ToString());

                return WithAnyOption(options).ToAsyncEnumerable();
            }
        };
        var releaseSelect = new Select2()
        {
            Style = "min-width:100px;",
            GetOptionsAsync = (val, ctx) =>
            {
                // The where clause checks ApplicationId on every row. With no application
                // selected, it yields nothing and only the "any" option remains.
                var options = from r in DB.Releases_GetReleasesSlim(this.ApplicationId, null)
                              where this.ApplicationId != null
                              select new SimpleHtml.Option(r.Release_Name, r.Release_Number);

                return WithAnyOption(options).ToAsyncEnumerable();
            }
        };
        var buildSelect = new Select2()
        {
            Style = "min-width:100px;",
            GetOptionsAsync = (val, ctx) =>
            {
                // Builds are offered only once both an application and a release are chosen.
                // Otherwise the list holds just "any".
                var options = from r in DB.Builds_GetBuilds(this.ApplicationId, ReleaseNumber)
                              where this.ApplicationId != null && ReleaseNumber != null
                              select new SimpleHtml.Option(r.Build_Number);

                return WithAnyOption(options).ToAsyncEnumerable();
            }
        };

        // For the limit, "all" passes null. Any other value is parsed, and if the parse gives null
        // the limit falls back to 25. For example, Count="100" gives 100. The null-coalescing
        // binds tighter than the conditional, so the fallback never applies to "all".
        IEnumerable<BuildArtifacts_Extended> artifacts = DB.Artifacts_GetArtifacts(
            this.ApplicationId,
            ReleaseNumber,
            BuildNumber,
            this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25
        );

        var artifactsTable = new StyledTable(new StyledTableHeaderRow("Name", "Created", "Application", "Release", "Build", new StyledTableHeaderCell()))
        {
            ID = "tblArtifacts"
        };
        // Any() enumerates the query result once before the loop enumerates it again.
        if (!artifacts.Any())
        {
            artifactsTable.Rows.Add(new StyledTableRow(new StyledTableCell("There are no artifacts in the system that match the specified criteria.") { ColumnSpan = 7 }));
        }
        else
        {
            foreach (var artifact in artifacts)
            {
                // A missing artifact name is shown as "-". The view link carries the application,
                // build, release and build number so the browse page can locate the artifact.
                artifactsTable.Rows.Add(
                    new StyledTableRow(
                        artifact.Artifact_Name ?? "-",
                        WUtil.FormatUtcDateTime(artifact.Created_Date, DateTimeFormat.RoundedDateTime),
                        artifact.Application_Name,
                        artifact.Release_Number,
                        artifact.Build_Number,
                        new ActionButtonContainer(
                            new SimpleHtml.A(BrowseArtifactPage.BuildUrl(artifact.Application_Id, artifact.Build_Id, artifact.Release_Number, artifact.Build_Number, artifact.Artifact_Name), "view").ToSecuredLink(BuildMasterSecuredTask.Builds_ManageBuild, artifact.Application_Id)
                        )
                    )
                );
            }
        }

        // Keys use nameof so they always match the query-string property names. Renaming a
        // property keeps the filter and the bound argument in step.
        var filter = new SimpleFilter(artifactsTable)
        {
            { nameof(Count), countSelect },
            { nameof(ApplicationId), appSelect },
            { nameof(ReleaseNumber), releaseSelect },
            { nameof(BuildNumber), buildSelect }
        };

        // The filter is added to the head content, separately from the banner that displays the
        // same drop-down instances.
        this.HeadContent.Add(filter);

        // In the info box, each storage paragraph is visible only for its own mode. For any other
        // mode, only the override note and the settings button show.
        this.MainContent.Add(
            new SimpleAdministrationBanner(
                Title,
                new BannerSection("Count:", countSelect),
                new BannerSection("Application:", appSelect),
                new BannerSection("Release:", releaseSelect),
                new BannerSection("Build:", buildSelect)
            ),
            new ContentContainer(
                InfoBox.Info(
                    new P("Artifacts are being hosted in a ProGet asset directory (", new SimpleHtml.A(ListSecureResourcesPage.BuildUrl(), BuildMasterConfig.Artifacts.AssetSourceId), ")."){ Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.ProGetAssetDirectory },
                    new P("Artifacts are being stored on disk (", new Element("code", BuildMasterConfig.Artifacts.BasePath), ")"){ Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.FileSystem },
                    new P("Artifacts are ", new SimpleHtml.B("disabled"), ", but previously-created artifacts are still accessible under ", new Element("code", BuildMasterConfig.Artifacts.BasePath)){ Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.ReadOnly},
                    new P("Note that these settings can be overridden at an application-level."),
                    new ActionButtonContainer(
                        new ButtonLink(ConfigureArtifactSettingsPage.BuildUrl(), "Change Settings").ToModalLink()
                    )
                ),
                new BorderBox(artifactsTable)
            )
        );
    }

    /// <summary>
    /// Lazily prepends an "any" option with an empty value, so an unselected filter carries no
    /// value. The source options are enumerated only when the result is consumed.
    /// </summary>
    internal static IEnumerable<SimpleHtml.Option> WithAnyOption(IEnumerable<SimpleHtml.Option> options)
    {
        yield return new SimpleHtml.Option("any", "");
        foreach (var option in options)
            yield return option;
    }
}
