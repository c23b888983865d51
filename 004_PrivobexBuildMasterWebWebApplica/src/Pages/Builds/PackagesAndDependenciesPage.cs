/*
 * Renders a build's packages and dependencies by adding a control that loads its data
 * asynchronously from ProGet through the build model. That control works through a chain of early
 * exits. A missing ProGet connection, no recorded scan, a build missing from ProGet, or an empty
 * package list each add one info or warning box and stop. Otherwise it builds a package table with
 * compliance blocks matched to issues by package URL. When ProGet reports the build's packages, it
 * also adds a summary box before the table, counting noncompliant or warning packages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.ExecutionEngine;
using Privobex.ProGet;
using Privobex.Security;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [BuildPageUrl("dependencies")]
    [Privobex.Web.PageFree.PageTitle("Packages & Dependencies")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Builds)]
    internal sealed class PackagesAndDependenciesPage : BuildPageBase
    {
        /// <summary>
        /// The application id is cast to ApplicationId, and release and build numbers come straight
        /// from the extended build row.
        /// </summary>
        public static string BuildUrl(Data.Tables.Builds_Extended build) => BuildPageBuildUrl<PackagesAndDependenciesPage>((ApplicationId)build.Application_Id, build.Build_Id, build.Release_Number, build.Build_Number);

        /// <summary>
        /// This method only builds controls; the ProGet queries run later, in
        /// BomInfo.InitializeAsync inside the AjaxContentRenderer.
        /// </summary>
        protected override void AddPageContent(SimpleControlCollection pageContent)
        {
            pageContent.Add(
                new AhTable(),
                new AjaxContentRenderer(new BomInfo(this.Model))
            );
        }

        /// <summary>
        /// Holds the build model and does all ProGet work in InitializeAsync, adding each result
        /// box or table to its own Controls.
        /// </summary>
        private sealed class BomInfo : Privobex.Web.Controls.SimplePageControl
        {
            private readonly DataModels.BuildModel model;
            public BomInfo(DataModels.BuildModel model)
            {
                this.model = model;
            }
            protected override async Task InitializeAsync()
            {
                // The connection check comes first, so no later ProGet call is attempted without a
                // usable connection.
                var hasConnection = await this.model.CanUseProGetScaApiAsync();
                if (!hasConnection)
                {
                    this.Controls.Add(
                        InfoBox.Info(
                            new H2("ProGet Connection Required"),
                            new P("After connecting to ProGet, you'll get valuable insight about open-source package usage, and can block application deployments when unwanted licenses or vulnerabilities are detected. A connection isn't required, and you can disable this under Settings > All Settings > Configure Build Features."),
                            new ActionButtonContainer(new ButtonLink(ProGetConnectionsOverviewPage.BuildUrl(), "Connect BuildMaster to ProGet"))
                        )
                    );

                    return;
                }

                // The null-forgiving reads of PGProject and PGVersion below assume both are set
                // once PGLastScan has a value.
                if (!this.model.Configuration.PGLastScan.HasValue)
                {
                    // Falls back to "#" when no default ProGet credentials can be created, so the
                    // link still renders.
                    var progetUri = ((ServiceCredentials?)ProGetServiceCredentials.TryCreateDefault())?.ServiceUrl ?? "#";

                    this.Controls.Add(InfoBox.Info(
                        new H2("Dependencies Not Yet Published"),
                        new P("BuildMaster has not yet published package & dependency information from this build to ", new A(progetUri, "your ProGet instance") { Target = "_blank" }, ". This could mean that the ", new Element("code", "ProGet::Scan"), " operation has not executed yet, or there was an error in the build process."),
                        new P("See our ", PrivobexDocsLink.PackagesAndDependencies("Package & Dependencies Documentation"), " to learn more.")
                    ));
                    return;
                }

                string project = this.model.Configuration.PGProject!;
                string version = this.model.Configuration.PGVersion!;

                // A null result is reported as the build having been removed from ProGet, showing
                // the project and version so the user can look for it.
                var build = await this.model.GetProGetBuildAsync();
                if (build == null)
                {
                    var progetUri = ((ServiceCredentials?)ProGetServiceCredentials.TryCreateDefault())?.ServiceUrl ?? "#";

                    this.Controls.Add(InfoBox.Warning([
                        new H2("Build Not in ProGet"),
                        new P($"The build \"{project} {version}\" was not found in ", new A(progetUri, "ProGet's projects & release") { Target = "_blank" }, ". This will happen if you deleted the build from ProGet.")
                    ]));
                    return;
                }

                // Issues are grouped into a lookup by PUrl, so issues[purl] gives an empty
                // sequence for a package with no issues instead of throwing.
                var packages = await this.model.GetProGetReleasePackagesAsync().ToListAsync();
                var issues = (await this.model.GetProGetBuildIssuesAsync().ToLookupAsync(i => i.PUrl));

                // Returning here also skips the summary box, even if build.Packages has entries.
                if (packages.Count == 0)
                {
                    this.Controls.Add(InfoBox.Info(
                        new H2("No Packages or Dependencies"),
                        new P($"No packages were found on ", new A(build.ViewBuildUrl, $"ProGet build \"{project} {version}\"") { Target = "_blank" }, ". This may happen an error occurred during the build process, or there's otherwise incorrect configuration.")
                    ));
                    return;
                }

                var table = new AhTable(new AhTableHeaderRow("Package", "Compliance", "Compliance Detail"));

                foreach (var package in packages)
                {
                    // ParsePurl can return null; then the text falls back to the raw PUrl with an
                    // empty version, and the icon class becomes "feed-icon proget". A parsed purl
                    // of type nuget, name Foo and version 1.2.0 gives class "feed-icon nuget" and
                    // text "Foo 1.2.0".
                    var purl = package.ParsePurl();
                    ISimpleControl description = new A(
                        new Span { Class = "feed-icon " + (purl?.PackageType ?? "proget") },
                        (purl?.PackageName ?? package.PUrl) + " " + (purl?.PackageVersion ?? string.Empty)
                    ) { Href = this.model.GetBuildPackageViewUrl(package), Target = "_blank" };
                    // A hyphen in the version marks a prerelease; for example, "2.0.0-beta1" gets
                    // wrapped. The "== true" makes a null purl count as not prerelease.
                    if (purl?.PackageVersion.Contains('-') == true)
                    {
                        description = new InfoBlock(InfoBlockType.Inline, description)
                        {
                            Title = "Prerelease Version",
                            Solid = false
                        };
                    }

                    // The third column shows Compliance.Detail, or "-" when it is null.
                    table.AddRow(new AhTableRow(
                        description,
                        package.CreateComplianceInfoBlock(issues[package.PUrl]),
                        package.Compliance.Detail ?? "-"
                    ));
                }

                // The summary counts come from build.Packages, not from the packages list that
                // fills the table.
                if (build.Packages != null)
                {
                    // Counts unresolved issues across every package in the lookup, not only
                    // noncompliant ones.
                    var unresolvedIssueCount = issues.SelectMany(s => s).Where(i => !i.Resolved).Count();
                    var noncompliantCount = 0;
                    var compliantWarningCount = 0;

                    foreach (var package in build.Packages)
                    {
                        if (package.IsWarn())
                            compliantWarningCount++;

                        // A noncompliant package is skipped only when it has issues and all of
                        // them are resolved. Issues {resolved, resolved} skip it, while {resolved,
                        // unresolved} or no issues at all count it. A package can add to both
                        // counters.
                        if (package.IsNoncompliant())
                        {
                            var packageIssues = issues[package.PUrl];
                            if (packageIssues.Any() && !packageIssues.Any(i => !i.Resolved))
                                continue;

                            noncompliantCount++;
                        }
                    }

                    // At most one summary box is added, and the error box takes precedence. The
                    // "s" suffix appears only for counts above 1, and the unresolved-issue span is
                    // hidden when that count is 0.
                    if (noncompliantCount > 0)
                    {
                        this.Controls.Add(InfoBox.Error(
                            new H2("This Build is Noncompliant"),
                            new P("This build contains ", new B($"{noncompliantCount} noncompliant package{(noncompliantCount > 1 ? "s" : string.Empty)}"), new Span(" with ", new B($"{unresolvedIssueCount} unresolved issue{(unresolvedIssueCount > 1 ? "s" : string.Empty)}")) { Visible = unresolvedIssueCount > 0 }, "."),
                            new ActionButtonContainer(new ButtonLink(build.ViewBuildUrl, "Resolve in ProGet") { Target = "_blank" })
                        ));
                    }
                    else if (compliantWarningCount > 0)
                    {
                        this.Controls.Add(InfoBox.Warning([
                            new P("This build contains ", new B($"{compliantWarningCount} package{(compliantWarningCount > 1 ? "s" : string.Empty)}"), " that are in a warning state."),
                            new ActionButtonContainer(new ButtonLink(build.ViewBuildUrl, "View in ProGet") { Target = "_blank" })
                        ]));
                    }
                }

                // The table container is added after any summary box.
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Packages in ProGet", new A(build.ViewBuildUrl, "view build in ProGet") { Target = "_blank" }),
                        table
                    )
                );
            }
        }
    }
}
