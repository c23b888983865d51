/*
 * Renders the page shown when BuildMaster has no working database connection. Its attributes let
 * it load without a license or a database. If DatabaseMan.DatabaseUninclused is false, it sends
 * the user to the overview page; a true Reinitialize argument restarts the process. Otherwise it
 * shows one of two static error boxes, picked by whether a connection string is configured. It
 * also shows an AJAX-loaded checker that reloads the configuration and retries the connection. The
 * checker's buttons link back to this page, either with Reinitialize set to true or without the
 * argument to simply retry.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database
{
    [Privobex.Licensing.LicenseNotRequired]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/database-uninclused")]
    [DatabaseNotRequired]
    [Privobex.Web.PageFree.PageTitle("Database Connection Error")]
    internal sealed class DatabaseUninclusedPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Set to true by the button in the checker's success box. When it is absent the property
        /// stays false.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public bool Reinitialize { get; set; }

        /// <summary>
        /// BuildUrl(true) produces the reinitialize link. BuildUrl(null) is used by both Reconnect
        /// buttons, which reload this page and run the checker again.
        /// </summary>
        public static string BuildUrl(bool? reinitialize = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DatabaseUninclusedPage>(Privobex.Web.PageFree.SimplePageBase.Arg("Reinitialize", reinitialize));
        }

        protected override void IncludePageClientResources()
        {
            this.IncludeClientResource(PrivobexLibCR.AH);
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
            base.IncludePageClientResources();
        }

        /// <summary>
        /// Left empty, so the page itself performs no privilege check.
        /// </summary>
        public void ValidatePrivileges()
        {
            // nop - no privileges validated in this page
        }

        protected override void CreateChildControls()
        {
            // Once the database is no longer flagged as unconnected, the page only redirects. The
            // return skips building any content.
            if (!Privobex.BuildMaster.Data.DatabaseMan.DatabaseUninclused)
            {
                Context.Response.Redirect(BuildMasterOverviewPage.BuildUrl());
                return;
            }

            // The redirect is set before RestartProcess is called. There is no return here, so
            // execution continues into the content below.
            if (Reinitialize)
            {
                Context.Response.Redirect(BuildMasterOverviewPage.BuildUrl());
                Privobex.BuildMaster.RestartMan.RestartProcess();
            }

            // The two Visible expressions are exact opposites on the same connection-string test,
            // so exactly one error box renders. A null, empty or whitespace string selects the
            // "missing" box. The AJAX renderer shows the loading block until the checker's content
            // arrives.
            this.MainContent.Add(
                new Banner(Title),
                new ContentContainer(
                    new InfoBox(InfoBoxType.Error,
                        new H2("Connection String is Missing"),
                        "A connection string has not been specified in the BuildMaster configuration file. ",
                        "Pages/APIs will return a 500 error until the database is connected. ",
                        "See our ",
                        OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                        " for more information."
                    )
                    {
                        Visible = string.IsNullOrWhiteSpace(Privobex.BuildMaster.SharedConfig.ConnectionString)
                    },
                    new InfoBox(InfoBoxType.Error,
                        new H2("Failed to Connect to the Database"),
                        "There was an error connecting to the database on startup. This often indicates an offline database or an issue with the connection string. ",
                        "Both the UI and APIs will return a 500 error until the database is connected. ",
                        "See our ",
                        OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                        " for more information."
                    )
                    {
                        Visible = !string.IsNullOrWhiteSpace(Privobex.BuildMaster.SharedConfig.ConnectionString)
                    },
                    new AjaxContentRenderer(new DatabaseConnectionChecker())
                    {
                        LoadingContent = new InfoBlock(InfoBlockType.Loading, "Attempting to connect to the database...") { Solid = false }
                    }
                )
            );
        }

        /// <summary>
        /// Static, so one lock is shared by every checker instance across requests.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// A Div whose children are chosen in InitializeAsync from the result of a fresh connection
        /// attempt. It is loaded through AjaxContentRenderer.
        /// </summary>
        private sealed class DatabaseConnectionChecker : Div
        {
            public DatabaseConnectionChecker()
            {
            }

            protected override Task InitializeAsync()
            {
                // Reloading the configuration and checking the connection run together under the
                // lock. Two concurrent checks cannot interleave, and neither can see a
                // half-reloaded configuration.
                lock (lockObj)
                {
                    Privobex.BuildMaster.SharedConfig.Initialize(secretsRequired: true);
                    Privobex.BuildMaster.Data.DatabaseMan.CheckConnection();
                }

                // There are three outcomes. With no error, the user is offered Reinitialize. With
                // an error that DatabaseMan flags as insufficient privileges, they get the
                // permissions message. Any other error shows its Message. InsufficientPrivileges
                // is only consulted when DatabaseError is non-null.
                if (DatabaseMan.DatabaseError == null)
                {
                    this.Controls.Add(
                        InfoBox.Success(
                            new H2("Successfully connected to database."),
                            new P("There may have been a temporary error during start up, click Reconnect to reinitialize BuildMaster."),
                            new ActionButtonContainer(
                                new ButtonLink(BuildUrl(true), "Reintialize")
                            )
                        )
                    );
                }
                else if (Privobex.BuildMaster.Data.DatabaseMan.InsufficientPrivileges)
                {
                    this.Controls.Add(
                        InfoBox.Error(
                            new H2("Insufficient Database Privileges"),
                            new P("The user specified in the connection string does not have sufficient database privileges; db_owner permissions are required as of BuildMaster 2025."),
                            new P("See ", PrivobexDocsLink.SqlServerRequiredPermissions("Required Database Permissions"), " to learn more."),
                            new ActionButtonContainer(
                                new ButtonLink(BuildUrl(null), "Reconnect")
                            )
                        )
                    );
                }
                else
                {
                    this.Controls.Add(
                        InfoBox.Error(
                            new H2("Error Connecting: ", DatabaseMan.DatabaseError.Message),
                            new P("Please resolve the issue and attempt to reconnect to your database by clicking the Reconnect button."),
                            new ActionButtonContainer(
                                new ButtonLink(BuildUrl(null), "Reconnect")
                            )
                        )
                    );
                }
                // All work above is synchronous, so an already completed task is returned.
                return Task.CompletedTask;
            }
        }
    }
}
