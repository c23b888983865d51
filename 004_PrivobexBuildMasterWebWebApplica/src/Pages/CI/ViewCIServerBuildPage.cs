/*
 * Shows one build stored for an external CI server connection, which is found by secure resource
 * id and CI build id, and returns 404 when that build is not stored. CreateChildControls renders a
 * details table with project, scope, number, status, date and import state, plus a link back to
 * the builds list for the same connection. Variables and artifacts are fetched from the CI server
 * by a nested control inside an AjaxContentRenderer, in its own InitializeAsync, using the page's
 * cancellation token.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.Extensibility.Credentials;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.CI
{
    /// <summary>
    /// Detail view of a single build that exists in an external CI server.
    /// </summary>
    [CanonicalUrl("/ci/builds/detail")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
    internal sealed class ViewCIServerBuildPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Required argument; it selects both the connection and the build lookup.
        /// </summary>
        [QueryStringArgument]
        public int SecureResourceId { get; set; }
        [QueryStringArgument]
        public string CIBuildId { get; set; }

        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// All three values are needed because a CI build id is looked up per secure resource.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int secureResourceId, string cIBuildId)
        {
            return BuildMasterSimplePage.BuildUrlBase<ViewCIServerBuildPage>(
                applicationId,
                SimplePageBase.Arg("SecureResourceId", secureResourceId),
                SimplePageBase.Arg("CIBuildId", cIBuildId)
            );
        }
        protected override void CreateChildControls()
        {
            var connection = CIServerConnection.FromSecureResourceId(this.SecureResourceId);

            // The build must already be stored for this resource; a missing row ends the request
            // with HTTP 404.
            var ciBuild = DB.CIServerBuilds_GetBuild(this.SecureResourceId, this.CIBuildId)
                ?? throw new HttpException(404, "Build " + this.CIBuildId + " not found.");

            this.Title = connection.Service.ServiceName + " Build #" + ciBuild.CIBuild_Number;

            // LastImported_Build_Id being null means the build was never imported. The import link
            // then also requires Builds_CreateBuild on this application, on top of the
            // Connections_ManageConnections that the page itself requires.
            ISimpleControl buildCell = ciBuild.LastImported_Build_Id == null
                ? new AhTableCell(
                    new I("not imported"),
                    " [",
                    new A(ImportCiBuildPage.BuildUrl(ciBuild), "import").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Builds_CreateBuild, this.ApplicationId),
                    "]"
                )
                : new Controls.BuildHyperlink(DB.Builds_GetBuildById(ciBuild.LastImported_Build_Id));

            // The status colour comes from the CI service's mapping of its own status text.
            var cell3 = new InfoBlock(ciBuild.Status_Text)
            {
                Solid = false,
                BlockType = connection.Service.GetStatusInfoBlockType(ciBuild.Status_Text)
            };

            AhControls.Add(
                this.MainContent,
                new BuildMasterBanner(
                    this.ApplicationId,
                    this.Title
                )
                {
                    { connection.ConnectionName + " Builds", ListCIServerBuildsPage.BuildUrl(this.ApplicationId, connection.ConnectionName) }
                }, 
                new ContentContainer(
                    new TwoColumnContainer(
                        new TitledContainer(
                            new TitledContainerHeading(connection.Service.ServiceName + " Build Details"),
                            new Div(
                                new AhTable(
                                    new AhTableRow(
                                        "Project:",
                                        connection.Project.ProjectDisplayName ?? connection.Project.ProjectId
                                    ),
                                    new AhTableRow(connection.Service.ScopeDisplayName + ":", (object)ciBuild.Scope_Text ?? new I("not set"))
                                    {
                                        Visible = connection.Service.ScopeDisplayName != null
                                    },
                                    new AhTableRow(
                                        "Build Number:",
                                        new AhTableCell(
                                            ciBuild.CIBuild_Number + " [",
                                            new A(ciBuild.CIBuild_Url ?? "#", "view on " + connection.Service.ServiceName)
                                            {
                                                Target = "_blank"
                                            },
                                            "]"
                                        )
                                    ),
                                    new AhTableRow("Status:", cell3),
                                    new AhTableRow("Created:", WUtil.FormatUtcDateTime(ciBuild.CIBuild_Date)),
                                    new AhTableRow("Imported:", buildCell)
                                )
                            )
                        ),
                        new Div(
                            new AjaxContentRenderer(
                                new VariablesAndArtifacts(connection, ciBuild)
                            )
                        )
                    )
                )
            );
        }

        /// <summary>
        /// Holds the connection and the stored build, and builds both tables in InitializeAsync
        /// before adding them as one Div.
        /// </summary>
        private sealed class VariablesAndArtifacts : SimplePageControl
        {
            private readonly CIServerBuilds_Extended build;
            private readonly CIServerConnection conn;

            public VariablesAndArtifacts(CIServerConnection conn, CIServerBuilds_Extended build)
            {
                this.build = build;
                this.conn = conn;
            }

            protected override async Task InitializeAsync()
            {
                var tblVars = new AhTable();
                // Variables are streamed from the CI server under credentials resolved for the
                // resource's application; the request's cancellation token ends the enumeration
                // when the request is cancelled.
                await foreach(var v in conn.Project.GetBuildVariablesAsync(build.CIBuild_Id, new CredentialResolutionContext(this.conn.ResourceInfo.Application_Id, null), this.Page.Context.CancellationToken))
                {
                    tblVars.AddRow(
                        new AhTableRow(v.Key, v.Value)
                    );
                }
                // An empty enumeration leaves the body without rows, so a single message row is
                // added using the service's own name for variables.
                if (tblVars.Body.Rows.Count == 0)
                {
                    tblVars.AddRow(
                        new AhTableRow("No " + this.conn.Service.VariablesDisplayName + " were found on this build.")
                    );
                }

                var tblArtifacts = new AhTable();
                // Artifacts are read only after all variables have been enumerated, because each
                // await foreach completes before the next one starts.
                await foreach (var a in conn.Project.GetBuildArtifactsAsync(build.CIBuild_Id, new CredentialResolutionContext(conn.ResourceInfo.Application_Id, null), this.Page.Context.CancellationToken))
                {
                    // Each artifact value becomes a one-cell row.
                    tblArtifacts.AddRow(
                        new AhTableRow(a)
                    );
                }
                if (tblArtifacts.Body.Rows.Count == 0)
                {
                    tblArtifacts.AddRow(
                        new AhTableRow("No artifacts were found on this build.")
                    );
                }

                // Nothing is added until both enumerations finish, so a failure in either one
                // leaves both tables unrendered.
                this.Controls.Add(
                    new Div(
                        new TitledContainer(
                            new TitledContainerHeading(conn.Service.VariablesDisplayName),
                            new Div(tblVars)
                        ),
                        new TitledContainer(
                            new TitledContainerHeading("Artifacts"),
                            new Div(tblArtifacts)
                        )
                    )
                );
            }
        }
    }
}
