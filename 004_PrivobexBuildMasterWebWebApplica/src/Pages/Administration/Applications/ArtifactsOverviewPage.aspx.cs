/*
 * Builds an administration page that lists build artifacts, filtered by optional query-string
 * arguments for row count, application, release and build. Each argument feeds a dropdown. Release
 * and build choices narrow only after their parent filter is set. The page then queries the
 * artifacts once and renders them in a table whose deployable column appears only when relevant.
 * The same dropdown instances are registered with a SimpleFilter under the query-string property
 * names and placed in the page banner, so changing a selection reloads the page with new
 * arguments.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    /// <summary>
    /// Available on the Administration > Applications > Artifacts Overview page.
    /// </summary>
    [CanonicalUrl("/administration/artifacts/overview")]
    [PageTitle("Artifacts Overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    internal sealed partial class ArtifactsOverviewPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Gets the instance URL.
        /// </summary>
        /// <returns>Instance URL.</returns>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ArtifactsOverviewPage>();
        }
        /// <summary>
        /// Count is a string rather than an int so it can carry the value "all".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string BuildNumber { get; set; }
        protected override void CreateChildControls()
        {
            var dlCount = new Select(new[] { 25, 50, 100, 250, 500, 1000 }.Select(
                n => new Option(n.ToString())
                ), new Option("all", "all")
            );
            // Lists only applications where the current user may perform Builds_ViewBuild; "any"
            // maps to an empty value.
            var dlApp = new Select(
                new Option("any", ""),
                    (
                        from a in ApplicationCache.GetApplications(false)
                        where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ViewBuild, null, a.Application_Id, null, null)
                        select new Option(a.Application_Name, a.Application_Id.ToString())
                    )
            );
            // Releases appear only once ApplicationId is set; with no application the where clause
            // filters every row out, leaving just "any".
            var dlRelease = new Select(
                new Option("any", ""),
                    (
                        from r in DB.Releases_GetReleasesSlim(ApplicationId)
                        where ApplicationId != null
                        select new Option(r.Release_Name, r.Release_Number)
                    )
            );
            // Builds are offered only when both an application and a release number are selected.
            var dlBuild = new Select(
                new Option("any", ""),
                    (
                        from r in DB.Builds_GetBuilds(ApplicationId, ReleaseNumber)
                        where ApplicationId != null && ReleaseNumber != null
                        select new Option(r.Build_Number)
                    )
            );

            // Row limit: "all" passes null, meaning no limit; otherwise Count is parsed,
            // defaulting to 25 when ParseInt yields null. For example, "100" gives 100, and a
            // missing Count gives 25.
            var artifacts = DB.Artifacts_GetArtifacts(
                ApplicationId,
                ReleaseNumber,
                BuildNumber,
                rowsCount: (Count == "all") ? (int?)null : (AH.ParseInt(Count) ?? 25)
            );

            // The deployable column shows when the legacy deployables setting is on, or when at
            // least one returned artifact has a Deployable_Id.
            var showDeployables = BuildMasterConfig.Legacy.Deployables
                || artifacts.Any(a => a.Deployable_Id != null);

            // When deployables are hidden, null is passed in that header slot; data rows below do
            // the same, so the remaining columns stay aligned.
            var tbl = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Created",
                    "Application",
                    showDeployables ? "Deployable" : null,
                    "Release",
                    "Build",
                    new StyledTableHeaderCell()
                )
            )
            {
                ID = "tblArtifacts"
            };
            if (!artifacts.Any())
            {
                // The message cell spans 7 columns, the full count when the deployable column is
                // shown.
                tbl.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no artifacts in the system that match the specified criteria.")
                        {
                            ColumnSpan = 7
                        }
                    )
                );
            }
            // A null artifact name is rendered as "-".
            foreach (BuildArtifacts_Extended a in artifacts)
            {
                tbl.Rows.Add(
                    new StyledTableRow(
                        a.Artifact_Name ?? "-",
                        WUtil.FormatUtcDateTime(a.Created_Date, DateTimeFormat.Default),
                        a.Application_Name,
                        showDeployables ? (a.Deployable_Name ?? "-") : null,
                        a.Release_Number,
                        a.Build_Number,
                        new ActionButtonContainer(
                            new SecuredModalHyperLink()
                            {
                                Tasks = new[] { BuildMasterSecuredTask.Builds_ViewBuild },
                                ApplicationId = a.Application_Id,
                                HideIfUnauthorized = true,
                                Href = ArtifactDetailsPage.BuildUrl(a.Build_Id, a.Artifact_Name),
                                InnerText = "view"
                            }
                        )
                    )
                );
            }
            // The keys match the query-string property names, so each dropdown's selection becomes
            // that argument on reload.
            var filter = new SimpleFilter(tbl);
            {
                filter.Add("Count", dlCount);
                filter.Add("ApplicationId", dlApp);
                filter.Add("ReleaseNumber", dlRelease);
                filter.Add("BuildNumber", dlBuild);
            }
            HeadContent.Add(filter);
            MainContent.Add
            (
                new SimpleAdministrationBanner
                (
                    this.Title,
                    new BannerSection("Count:", dlCount),
                    new BannerSection("Application:", dlApp),
                    new BannerSection("Release:", dlRelease),
                    new BannerSection("Build:", dlBuild)
                ),
                new ContentContainer
                (
                    InfoBox.Warning(
                        new P(
                            "Your ",
                            PrivobexDocsLink.Artifacts("BuildMaster-hosted Artifacts"),
                            " are being stored in  ",
                            new Element("code", BuildMasterConfig.Artifacts.BasePath)
                        ),
                        new P(
                            "You can change this location on the ",
                            new A(AllSettingsPage.BuildUrl(), "All Settings Page")
                        )
                    ),
                    tbl
                )
            );
        }
    }
}
