/*
 * Builds the per-application navigation bar, a row of top-level tabs. Each tab is a link or plain
 * text, and some carry a dropdown list of sub-links. InitializeAsync reads the application's
 * configuration from ApplicationCache to decide which tabs appear (Git, CI builds, Release,
 * Issues, Docker) and which build actions are offered. Each link is checked against the current
 * user's task permissions for ApplicationId through WebUserContext. SelectedCategory marks
 * matching tabs, and the private PrimaryNavLi adds the "selected" class only when the item is
 * rendered. ApplicationId must be set before initialization, because every URL and permission
 * check reads it.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Docker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout
{
    public sealed class ApplicationDropdownNavigationBar : Div
    {
        public ApplicationDropdownNavigationBar()
        {
            this.Classes.Add("content-container");
            this.Classes.Add("application-dropdown-navigation-bar");
        }

        /// <summary>
        /// The application whose configuration, URLs and permission checks drive every item. It is
        /// read during InitializeAsync, so it must be assigned before then.
        /// </summary>
        public int ApplicationId { get; set; }
        /// <summary>
        /// When null, no comparison against a category is true, so no tab gets the selected class.
        /// </summary>
        public PrimaryApplicationNavigationCategory? SelectedCategory { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            int id = this.ApplicationId;
            // If TryCreate yields null, the bar is built from a default-constructed configuration,
            // so later reads of appConfig never hit null.
            var appConfig = ApplicationConfiguration.TryCreate(ApplicationCache.GetApplication(id)) ?? new ApplicationConfiguration();

            // The CI tab starts hidden and is filled and shown only when the ContinuousIntegration
            // source flag is set. It is added to the tab list in both cases and relies on Visible
            // to stay out of view.
            var ciBuildLi = new PrimaryNavLi { Visible = false };
            if (appConfig.Sources.HasFlag(ApplicationSources.ContinuousIntegration))
            {
                ciBuildLi.Visible = true;
                // CIBuildsNavText overrides the tab label; a null value falls back to "CI Builds".
                ciBuildLi.Controls.Add(GetLHtml(ListCIServerBuildsPage.BuildUrl(this.ApplicationId), appConfig.CIBuildsNavText ?? "CI Builds"));
            }

            var buildsUl = new Ul();

            // This check and the next one are exact opposites, so the Builds dropdown gets exactly
            // one creation entry. Applications without the ContinuousIntegration flag get "Create
            // New Build", and those with it get "Import Build". Both require Builds_CreateBuild
            // and go through GetALHtml as modal links.
            if (!appConfig.Sources.HasFlag(ApplicationSources.ContinuousIntegration))
            {
                buildsUl.Controls.Add(GetALHtml(CreateBuildPage.BuildUrl(id), "Create New Build", BuildMasterSecuredTask.Builds_CreateBuild));
            }

            if (appConfig.Sources.HasFlag(ApplicationSources.ContinuousIntegration))
            {
                buildsUl.Controls.Add(GetALHtml(ImportCiBuildPage.BuildUrl(this.ApplicationId), "Import Build", BuildMasterSecuredTask.Builds_CreateBuild));
            }

            // These two entries pass no tasks, so they fall back to the
            // Credentials_ViewCredentials check and render as plain text for users lacking it.
            buildsUl.Controls.Add(this.GetLIHtml(ListBuildsPage.BuildUrl(this.ApplicationId), "View Builds"));
            buildsUl.Controls.Add(this.GetLIHtml(ListTestResultsPage.BuildUrl(this.ApplicationId), "Test Results"));

            // Tab order follows the argument order of this Ul: Overview, Git, CI builds, Builds,
            // Deploys, Release, Issues, Docker, Settings. Each tab's Visible comes from the
            // configuration, and Selected comes from comparing SelectedCategory.
            this.Controls.Add(
                new Div(
                    new Ul(
                        new PrimaryNavLi(GetLHtml(ApplicationOverviewPage.BuildUrl(id), "Overview"))
                        {
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Overview
                        },
                        new PrimaryNavLi(
                            GetLHtml(ListBranchesPage.BuildUrl(this.ApplicationId), "Git"),
                            new Ul(
                                this.GetLIHtml(ListBranchesPage.BuildUrl(this.ApplicationId), "Branches"),
                                this.GetLIHtml(BrowseCommitsPage.BuildUrl(this.ApplicationId), "Commits"),
                                this.GetLIHtml(BrowseFilesPage.BuildUrl(this.ApplicationId), "Files")
                            )
                        )
                        {
                            // The Git tab is shown only when the GitRepository source flag is set,
                            // and it is selected for the Source category.
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Source,
                            Visible = appConfig.Sources.HasFlag(ApplicationSources.GitRepository)
                        },
                        ciBuildLi,
                        new PrimaryNavLi(
                            GetLHtml(ListBuildsPage.BuildUrl(id), "Builds"),
                            buildsUl
                        )
                        {
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Builds
                        },
                        new PrimaryNavLi(
                            GetLHtml(ListDeploysPage.BuildUrl(id), "Deploys"),
                            new Ul(
                                this.GetLIHtml(ListDeploysPage.BuildUrl(id), "View Deployments")
                            )
                        )
                        {
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Deploy
                        },
                        new PrimaryNavLi(
                            GetLHtml(ListReleasesPage.BuildUrl(id), "Release"),
                            new Ul(
                                GetALHtml(CreateReleasePage.BuildUrl(this.ApplicationId), "Create Release", BuildMasterSecuredTask.Releases_ManageRelease),
                                this.GetLIHtml(ListReleasesPage.BuildUrl(id), "View Releases")
                            )
                        )
                        {
                            // The Release tab is hidden only when ReleaseUsage is Disabled. Its
                            // Create Release entry needs Releases_ManageRelease and opens as a
                            // modal link.
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Deploy,
                            Visible = appConfig.ReleaseUsage != ReleaseUsageSettings.Disabled
                        },
                        new PrimaryNavLi(
                            GetLHtml(ListIssuesPage.BuildUrl(id), "Issues")
                        )
                        {
                            // The Issues tab has no dropdown and is shown only when DisplayIssues
                            // is true.
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Deploy,
                            Visible = appConfig.DisplayIssues
                        },
                        new PrimaryNavLi(
                            GetLHtml(ListScriptsPage.BuildUrl(this.ApplicationId, false), "Docker"),
                            new Ul(
                                this.GetLIHtml(ViewDockerTagsPage.BuildUrl(this.ApplicationId), "Docker Tags"),
                                GetLiHtml(ListDockerfilesPage.BuildUrl(this.ApplicationId), "Dockerfiles", () => appConfig.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker)),
                                this.GetLIHtml(ListDockerRunConfigurations.BuildUrl(this.ApplicationId), "Docker Run Configs"),
                                this.GetLIHtml(ListDockerComposeFilesPage.BuildUrl(this.ApplicationId), "Docker Compose Files")
                            )
                        )
                        {
                            // The Docker tab is shown only with the Docker source flag. Within it,
                            // GetLiHtml returns null instead of the Dockerfiles entry unless the
                            // Docker build feature flag is also set.
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Docker,
                            Visible = appConfig.Sources.HasFlag(ApplicationSources.Docker)
                        },
                        new PrimaryNavLi(
                            GetLHtml(ApplicationAllSettingsPage.BuildUrl(id), "Settings", BuildMasterSecuredTask.Applications_ManageApplication, BuildMasterSecuredTask.Applications_ManageApplication),
                            new Ul(
                                this.GetLIHtml(ListScriptsPage.BuildUrl(this.ApplicationId, false), "Scripts"),
                                this.GetLIHtml(ListPipelinesPage.BuildUrl(id), "Pipelines"),
                                this.GetLIHtml(ConfigurationFileOverviewPage.BuildUrl(id), "Configuration Files", BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles),
                                this.GetLIHtml(ApplicationAllSettingsPage.BuildUrl(id), "All Settings", BuildMasterSecuredTask.Applications_ManageApplication)
                            )
                        )
                        {
                            // The Settings tab label is a link only for users with
                            // Applications_ManageApplication. Below it, Scripts and Pipelines use
                            // the default credentials check, and Configuration Files needs
                            // ConfigurationFiles_ManageConfigurationFiles.
                            Selected = this.SelectedCategory == PrimaryApplicationNavigationCategory.Settings
                        }
                    )
                )
                {
                    Class = "content"
                }
            );
        }

        /// <summary>
        /// Declares the framed-dialog library as this control's only client resource. The Create
        /// New Build, Import Build and Create Release entries are built as ModalHyperLink items.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
        {
            return new[] { Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_frameddialog };
        }

        /// <summary>
        /// With no tasks, the item falls back to the Credentials_ViewCredentials permission check.
        /// </summary>
        private Li GetLIHtml(string url, string name, params BuildMasterSecuredTask[] tasks)
        {
            return new Li(
                this.GetLHtml(url, name, tasks)
            );
        }
        /// <summary>
        /// Calls the predicate once, while the bar is built, and returns null instead of an Li when
        /// it is false. The link goes through GetLHtml with no tasks, so it also gets the
        /// Credentials_ViewCredentials check.
        /// </summary>
        private Li GetLiHtml(string url, string name, System.Func<bool> visible)
        {
            if (!visible())
                return null;

            return new Li(
                this.GetLHtml(url, name)
            );
        }

        /// <summary>
        /// Returns a link when the user can perform any of the tasks for this application,
        /// otherwise a plain span with the same text. An empty task list is replaced by
        /// Credentials_ViewCredentials, so every item is still permission-checked.
        /// </summary>
        private Element GetLHtml(string url, string name, params BuildMasterSecuredTask[] tasks)
        {
            // Any stops at the first task the user can perform. For example, with
            // Builds_CreateBuild as the only task, a user without that permission on ApplicationId
            // gets a Span carrying the same name.
            if (!tasks.DefaultIfEmpty(BuildMasterSecuredTask.Credentials_ViewCredentials).Any(t => WebUserContext.CanPerformTask(t, applicationId: this.ApplicationId)))
                return new Span(name);

            return new A(url, name);
        }
        /// <summary>
        /// Applies the same permission rule as GetLHtml, but wraps the result in an Li itself and
        /// uses a ModalHyperLink instead of a plain link. Callers add the returned object straight
        /// into a Ul.
        /// </summary>
        private object GetALHtml(string url, string name, params BuildMasterSecuredTask[] tasks)
        {
            if (!tasks.DefaultIfEmpty(BuildMasterSecuredTask.Credentials_ViewCredentials).Any(t => WebUserContext.CanPerformTask(t, applicationId: this.ApplicationId)))
                return new Li(new Span(name));

            return new Li(new ModalHyperLink(url, name));
        }

        /// <summary>
        /// An Li that holds its selected state until render time. Selected values assigned in
        /// object initializers after construction still take effect, because the class is only
        /// added in BeforeWriteHtmlAsync.
        /// </summary>
        private sealed class PrimaryNavLi : Li
        {
            public PrimaryNavLi()
            {
            }
            /// <summary>
            /// A single content argument binds to this overload rather than the params one, as with
            /// the Overview and Issues tabs.
            /// </summary>
            public PrimaryNavLi(object content) : base(content)
            {
            }
            public PrimaryNavLi(params object[] content) : base(content)
            {
            }

            public bool Selected { get; set; }

            protected override Task BeforeWriteHtmlAsync()
            {
                // Unselected items are left unchanged. The class is added before the base hook
                // runs.
                if (this.Selected)
                {
                    this.Classes.Add("selected");
                }

                return base.BeforeWriteHtmlAsync();
            }
        }
    }
}
