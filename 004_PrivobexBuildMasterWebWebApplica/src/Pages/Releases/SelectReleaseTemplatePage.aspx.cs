/*
 * Modal page where the user picks a release template before creating a release, or before editing
 * one when ReleaseId is present. Unless DoNotRedirect is true, it tries to skip the choice. With
 * no templates it goes straight on without one. With exactly one template it uses that template.
 * With several, it uses the application's configured default template when one matches by scoped
 * name. If the page is still showing, it lists each valid template as a link, followed by a "No
 * Template" entry. ReleaseId decides whether each link targets CreateReleasePage or
 * EditReleasePage.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [PageTitle("Select Release Template")]
    [CanonicalUrl("/releases/select-template")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class SelectReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Each argument fills the optional query-string property of the same name below.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, bool? doNotRedirect = null, string returnUrl = null, int? releaseId = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectReleaseTemplatePage>(
                Arg("ApplicationId", applicationId),
                Arg("DoNotRedirect", doNotRedirect),
                Arg("ReturnUrl", returnUrl),
                Arg("ReleaseId", releaseId)
            );
        }

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool? DoNotRedirect { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Exposes ApplicationId through the shim interface as an int?.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        protected override void CreateChildControls()
        {
            // The redirect decisions below count this set of templates, while the list further
            // down comes from a separate query built with includeInheritedItems set to false.
            var templates = RaftItems.GetAllItemsForContext(this.ApplicationId, RaftItemType.ReleaseTemplate);
            if (this.DoNotRedirect != true)
            {
                if (templates.Count == 0)
                {
                    // The return after Redirect stops the rest of the method from building the
                    // list when the redirect does not end the request.
                    this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, null, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, null, true));
                    return;
                }
                else if (templates.Count == 1)
                {
                    this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, templates[0].RaftItemId, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, templates[0].RaftItemId, false));
                    return;
                }
                else
                {
                    var defaultTemplateName = ApplicationConfiguration.TryCreate(this.ApplicationId)?.DefaultReleaseTemplateName;
                    // A configured name matches a template's scoped name ignoring case. When there
                    // is no configuration, defaultTemplateName is null, and in practice nothing
                    // matches.
                    var defaultTemplate = templates.FirstOrDefault(r => string.Equals(r.GetScopedName(this.ApplicationId), defaultTemplateName, System.StringComparison.OrdinalIgnoreCase));
                    if (defaultTemplate.Exists)
                    {
                        this.Context.Response.Redirect(!this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, defaultTemplate.RaftItemId, this.ReturnUrl) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, defaultTemplate.RaftItemId, false));
                        return;
                    }
                }
            }

            var pickList = new PickList();
            using (var raftSource = new RaftItemSource(includeInheritedItems: false))
            {
                foreach (var t in raftSource.GetAllItemsForContext(this.ApplicationId, RaftItemType.ReleaseTemplate))
                {
                    var template = ReleaseTemplate.LoadFromRaftItem(t);
                    // Templates that fail to load as valid are left out of the list, not shown
                    // with an error.
                    if (template.Valid)
                    {
                        pickList.Items.Add(new PickListItem(
                            !this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId, t.RaftItemId) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, t.RaftItemId, false),
                            t.GetScopedName(this.ApplicationId),
                            template.ReleaseTemplate.Description
                        ));
                    }
                }
                // "No Template" is always appended last, with the same targets used by the
                // zero-template redirect above.
                pickList.Items.Add(new PickListItem(
                    !this.ReleaseId.HasValue ? CreateReleasePage.BuildUrl(this.ApplicationId) : EditReleasePage.BuildUrl(this.ApplicationId.Id, this.ReleaseId.Value, null, true),
                    "No Template",
                    "Creates a release without using a Release Template."
                ));

                // The close button is the page's only action, since picking an item follows its
                // link.
                this.MainContent.Add(
                    pickList,
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}
