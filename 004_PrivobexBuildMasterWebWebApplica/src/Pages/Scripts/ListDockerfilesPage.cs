/*
 * Renders an application's Dockerfiles page. It loads the application's Dockerfile items, keeps
 * those whose names end in "dockerfile", and builds the page from that one list. The list decides
 * which info box appears: a prompt to create a Dockerfile when it is empty, or a success note with
 * a link to add more. The list also feeds a read-only code editor for each file. The item source
 * lives only for the duration of CreateChildControls, and every item, including its text, is read
 * inside that scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [CanonicalUrl("/dockerfiles")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
    internal sealed class ListDockerfilesPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Delegates to the base URL builder with this page type, so the application id is the only
        /// input needed.
        /// </summary>
        public static string BuildUrl(int applicationId) => BuildMasterSimplePage.BuildUrlBase<ListDockerfilesPage>(applicationId);

        /// <summary>
        /// Must be set before CreateChildControls runs, because the title, item lookup, banner,
        /// onboarding controls and create links all read it.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }
        protected override void CreateChildControls()
        {
            // Also used as the banner heading, so both show the same text.
            this.Title = $"{this.ApplicationId.Name} Dockerfiles";

            // The using declaration disposes the source when CreateChildControls returns, after
            // getDockerFiles has run during the Add call below.
            using var source = new RaftItemSource(false);
            // The name filter is case-insensitive, so "Dockerfile" and "api.DOCKERFILE" are kept
            // while "Dockerfile.dev" is dropped. ToList makes a single query that is then counted
            // twice and iterated once.
            var dockerFiles = source.GetAllItemsForContext(this.ApplicationId, RaftItemType.Dockerfile).Where(i => i.ItemName.EndsWith("dockerfile", StringComparison.OrdinalIgnoreCase)).ToList();

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title)
                {
                    {"Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
                },
                new ContentContainer
                {
                    new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    new InfoBox(
                        InfoBoxType.Information,
                        new H2("Create a Dockerfile"),
                        new P("Creating a Dockerfile in BuildMaster allows you to centralize your Dockerfiles, ensuring consistency across projects, while also providing control over who can modify them. Additionally, BuildMaster enables you to leverage its powerful variables, variable functions, and variable prompts, enabling dynamic and customizable Dockerfile configurations during the build and deployment processes."),
                        new ActionButtonContainer
                        {
                            new ButtonLink("#", "Learn More"){Target="_blank"},
                            new ButtonLink(CreateScriptPage.BuildUrl(RaftItemType.Dockerfile, null, default, this.ApplicationId, "Dockerfile"),"Create a Dockerfile"){Solid = true}.ToModalLink()
                        }
                    )
                    {
                        // Shown only when no item passed the filter; the success box below uses
                        // the opposite test, so exactly one of the two boxes is visible.
                        Visible = dockerFiles.Count <= 0
                    },
                    new InfoBox(
                        InfoBoxType.Success,
                        new H2("Dockerfile Created"),
                        new P
                        {
                            "You can now leverage BuildMaster to manage your Dockerfile. " +
                            " Dockerfiles can also leverage BuildMaster's variables, variable functions, and variable prompts to expand image builds. " +
                            " You can ",
                            new A(CreateScriptPage.BuildUrl(RaftItemType.Dockerfile, null, default, this.ApplicationId, "Dockerfile"), "create additional Dockerfiles").ToModalLink(),
                            " as needed."
                        }
                    )
                    {
                        // With one or more Dockerfiles, this box replaces the create prompt but
                        // still offers a create link.
                        Visible = dockerFiles.Count > 0
                    },
                    getDockerFiles()
                }
            );

            // Builds one titled editor per Dockerfile, in the order the source returned them. It
            // returns an empty list when there are none, so nothing is rendered below the info
            // box.
            List<ISimpleControl> getDockerFiles()
            {
                var list = new List<ISimpleControl>();
                foreach (var item in dockerFiles)
                {
                    list.Add(
                        new TitledContainer(
                            new TitledContainerHeading(item.ItemName, (new A(ScriptEditorHandler.BuildUrl(item.RaftItemId)) { "edit" }).ToPopUpLink(false)),
                            new Div(
                                new SimpleCodeEditor
                                {
                                    DarkMode = IsDarkModeEnabled,
                                    Text = item.Item.ReadAllText(),
                                    Mode = "dockerfile",
                                    ReadOnly = true,
                                    Width = CssUnit.Percentage(100),
                                    Height = (CssUnit)400,
                                    ShowLineNumbers = true
                                }
                            )
                            { Class="dockerfile-contents"}
                        )
                    );
                }
                return list;
            }
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/scripts/listdockerfilespage.cs.css"));
        }
    }
}
