/*
 * Builds a modal pick list of secure resource types, where each item links to the edit page for
 * that type and carries the current application id. The Filter query value decides which types
 * appear: "git", "ci", "docker" or "issue" limits the list to that family, "all" shows the types
 * outside those families (undisclosed ones included), and no value shows the everyday set.
 * BuildUrl makes the links that reopen this page with a filter, such as the "Show all" button.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Extensions.SecureResources;
using Privobex.Extensibility.CIServers;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Extensibility.SecureResources;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;

[CanonicalUrl("/secure-resources/select-type")]
[PageTitle("Select Secure Resource Type")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
[ModalPage]
internal sealed class SelectSecureResourceTypePage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Optional; it is passed into every edit link and the Show all link, and its IsGlobal value
    /// also decides which types are offered.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Filter { get; set; }

    /// <summary>
    /// The subType argument becomes the Filter query value, so callers pass one of the filter words
    /// that filterType checks.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId = default, string? subType = null)
    {
        return BuildUrlBase<SelectSecureResourceTypePage>(
            Arg("ApplicationId", applicationId),
            Arg("Filter", subType)
        );
    }

    protected override void CreateChildControls()
    {
        // Checks run top to bottom and each one returns at once, so the first rule that matches
        // decides. For example, a Git repository type is shown only for "git", even when Filter is
        // "all", unless it is undisclosed.
        bool filterType(Type t)
        {
            if (t.GetCustomAttribute<UndisclosedAttribute>() != null)
                return Filter == "all";

            if (t.IsAssignableTo(typeof(GitRepository)))
                return Filter == "git";

            if (t.IsAssignableTo(typeof(CIProject)))
                return Filter == "ci";

            if (t.IsAssignableTo(typeof(DockerRepository)))
                return Filter == "docker";

            if (t.IsAssignableTo(typeof(IssueTrackerProject)))
                return Filter == "issue";

            // Only types outside the four families reach this line, and any other non-empty
            // Filter, such as "docker", hides them.
            if (!string.IsNullOrEmpty(Filter))
                return Filter == "all";

            // With no filter, these two types appear only when ApplicationId is global, and every
            // other remaining type is shown.
            if (t == typeof(OtterSecureResource))
                return this.ApplicationId.IsGlobal;
            if (t == typeof(BuildMasterSecureResource))
                return this.ApplicationId.IsGlobal;

            return true;
        }

        // The warning is visible for the git, ci and issue filters but not for docker.
        this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "We don't recommend adding Git repositories, CI projects, or Issue Tracker projects in this way, as the fields have no validation and aren't very intuitive. Instead, you should associate those with individual applications, or use variables and operations in your OtterScript.")
                {
                    Visible = Filter == "git" || Filter == "ci" || Filter == "issue"
                },
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<SecureResource>()
                        .Where(c => filterType(c.ComponentType))
                        .OrderBy(c => c.Name)
                        .Select(c => new PickListItem(
                            EditSecureResourcePage.BuildUrl(c.ComponentType, this.ApplicationId),
                            c.Name,
                            c.Description
                        ))
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.ApplicationId, "all"), "Show all...")
                        {
                            Color = ButtonColor.Default,
                            Solid = false
                        })
                    {
                        // The link appears only on the unfiltered list for the global application,
                        // and it reopens this page with Filter set to "all".
                        Visible = ApplicationId.IsGlobal && string.IsNullOrEmpty(Filter),
                    },
                    new CloseModalButtonLink()
                ));
    }
}
