/*
 * A two-step modal wizard for creating a Git repository monitor, where each step's choice is a
 * link carrying state forward in the query string. While BranchExpression is absent, the page
 * offers three branch scopes, and each links back to this page with the chosen expression set.
 * Once an expression is present but Action is not, it offers four trigger actions. Each of those
 * links leaves for EditResourceMonitorPage, passing the GitRepositoryMonitor type, the expression
 * as its only initial value, and the chosen action. When both BranchExpression and Action are
 * supplied, no content is added.
 */
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

/// <summary>
/// Opening the page requires the Monitors_ManageMonitors secured task.
/// </summary>
[SecuredTaskRequired(BuildMasterSecuredTask.Monitors_ManageMonitors)]
[PageTitle("Create Git Repository Monitor")]
[CanonicalUrl("/repository-monitors/create/git")]
[ModalPage]
internal sealed class CreateGitRepositoryMonitorPage : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument]
    public int SecureResourceId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? BranchName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? BranchExpression { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public TriggerAction? Action { get; set; }

    /// <summary>
    /// This is the entry point for step 1. Both the expression and the action are null, so the
    /// branch pick list is shown, and branchName decides which branch the first option offers.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, int secureResourceId, string? branchName = null)
        => BuildUrl(applicationId, secureResourceId, branchName, null, null);

    public static string BuildUrl(ApplicationId applicationId, int secureResourceId, string? branchName, string? branchExpression, TriggerAction? action)
    {
        return BuildUrlBase<CreateGitRepositoryMonitorPage>(
            Arg(nameof(ApplicationId), applicationId),
            Arg(nameof(SecureResourceId), secureResourceId),
            Arg(nameof(BranchName), branchName),
            Arg(nameof(BranchExpression), branchExpression),
            Arg(nameof(Action), action)
        );
    }

    protected override void CreateChildControls()
    {
        // The repository is resolved before anything is rendered, so an unknown SecureResourceId
        // throws here instead of showing a wizard that has no default branch.
        var repo = GitConnection.FromSecureResourceId(this.SecureResourceId)
            ?? throw new ArgumentException(nameof(SecureResourceId));

        // step 1: get branch
        if (this.BranchExpression == null)
        {
            this.MainContent.Add(
                InfoBox.Info("A Git Repository Monitor will detect new commits in one or more branches in your repository, and then perform an action like creating a new build. First, select what branch or branches you'd like to monitor. You can change this later."),
                new PickList(
                    new PickListItem(this.CreatelUrl(this.BranchName ?? repo.AhCache.DefaultBranch ?? ""), "Monitor \"" + (this.BranchName ?? repo.AhCache.DefaultBranch) + "\" Branch Only", "The action will only be triggered when a commit is pushed to this branch."),
                    new PickListItem(this.CreatelUrl("*"), "Monitor All Branches", "The action will triggered anytime a commit is pushed to the repository."),
                    new PickListItem(this.CreatelUrl("feature/*"), "Use a Wildcard Expression", "Specify the branches you'd like to monitor with an expression like \"feature/*\" or \"release/6.*\".")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
        // step 2: get the action
        else if (!this.Action.HasValue)
        {
            // Unlike step 1, these links do not return here; each one opens the full monitor
            // editor, preset with the branch expression and one TriggerAction.
            this.MainContent.Add(
                InfoBox.Info("Once a commit is detected, what action would you like triggered? You can change this later."),
                new PickList(
                    new PickListItem(this.CreatelUrl(TriggerAction.DoBuildWithPipeline), "Create Build using a Pipeline", "A build will be created in the specified pipeline."),
                    new PickListItem(this.CreatelUrl(TriggerAction.DoBuildInRelease), "Create Build using a Release", "A build will be created on active releases that are associated with the commit's branch. You can optionally create a new release."),
                    new PickListItem(this.CreatelUrl(TriggerAction.DoBuildWithScript), "Create Build using a Script", "A build will be created without a pipeline. You can add it to a pipeline later."),
                    new PickListItem(this.CreatelUrl(TriggerAction.DoCustomScript), "Execute a Script", "Use this option if you want to specify advanced Build creation logic or run a general-purpose script.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
    /// <summary>
    /// This keeps ApplicationId, SecureResourceId and BranchName, sets the branch expression, and
    /// passes a null action, so the next request renders step 2. For example, with BranchName
    /// "main", choosing "Monitor All Branches" yields BranchExpression="*".
    /// </summary>
    private string CreatelUrl(string br)
        => BuildUrl(this.ApplicationId, this.SecureResourceId, this.BranchName, br, null);
    /// <summary>
    /// The branch expression is wrapped as a one-element InitialValues array. The int
    /// SecureResourceId binds to the resourceId overload, so the editor looks up that secure
    /// resource.
    /// </summary>
    private string CreatelUrl(TriggerAction ac)
        => BuildMaster.Web.WebApplication.Pages.ResourceMonitors.EditResourceMonitorPage.BuildUrl(typeof(GitRepositoryMonitor), this.ApplicationId, this.SecureResourceId, [this.BranchExpression], ac);
}
