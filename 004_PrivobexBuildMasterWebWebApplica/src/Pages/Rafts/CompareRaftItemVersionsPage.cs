/*
 * Shows two stored versions of one raft item side by side in a Monaco diff editor inside a popup.
 * It reads every version of the item once, keeps the two that match the SourceVersion and
 * TargetVersion query arguments, and builds the diff from their full text. Two dropdowns listing
 * all versions are registered with a SimpleFilter under those same argument names. If the item has
 * no versions, or either requested version is missing, only error boxes and a close button are
 * rendered. Access is checked against the item's application before anything is shown.
 */
using System.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Pre = Privobex.Web.Controls.SimpleHtml.Pre;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

[ModalPage]
[PageTitle("Edit Raw Raft Item")]
[CanonicalUrl("/rafts/items/compare")]
internal sealed class CompareRaftItemVersionsPage : RaftItemPage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public bool AdminView { get; set; }
    /// <summary>
    /// Matched against each item's ItemVersion by exact, case-sensitive string equality.
    /// </summary>
    [QueryStringArgument]
    public string SourceVersion { get; set; }
    [QueryStringArgument]
    public string TargetVersion { get; set; }

    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    /// <summary>
    /// The argument names come from nameof, so they match the query-string properties they bind to;
    /// AdminView is left out and keeps its default of false.
    /// </summary>
    public static string BuildUrl(
        RaftItemId raftitemId,
        string sourceVersion,
        string targetVersion
    )
    {
        return HttpArgumentProvider.BuildUrl<CompareRaftItemVersionsPage>(
            Arg(nameof(RaftItemId), raftitemId),
            Arg(nameof(SourceVersion), sourceVersion),
            Arg(nameof(TargetVersion), targetVersion)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The title is set before the raft is opened, so the error views below also carry it.
        this.Title = "Compare " + this.ItemName + " Versions";

        // Both items' text is read inside this using block, before the raft is disposed.
        using (var raft = await this.CreateRaftAsync())
        {
            var allVersions = new List<string>();
            RaftItem2 sourceItem = null;
            RaftItem2 targetItem = null;

            // A single pass collects every version label and picks out the two requested ones; if
            // a label repeats, the last matching item wins. Example: versions "1","2","3" with
            // source "1" and target "3" give sourceItem v1 and targetItem v3.
            await foreach (var item in raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName))
            {
                allVersions.Add(item.ItemVersion);
                if (item.ItemVersion == this.SourceVersion)
                    sourceItem = item;
                if (item.ItemVersion == this.TargetVersion)
                    targetItem = item;
            }

            // No versions at all means the item does not exist, so one message is shown instead of
            // two missing-version messages.
            if (!allVersions.Any())
            {
                this.MainContent.Add(new FlexPopupEditor(
                        new ContentContainer(InfoBox.Error($"{this.ItemName} does not exist.")),
                        new FlexActionButtonContainer(new CloseModalButtonLink())
                    )
                );
                return;
            }

            if (sourceItem == null || targetItem == null)
            {
                // Both boxes are always built, and Visible hides the ones that do not apply.
                // Example: source "7" missing and target "2" present shows only the v7 message.
                this.MainContent.Add(new FlexPopupEditor(
                        new ContentContainer(
                            new InfoBox(InfoBoxType.Error, $"{this.ItemName} v{this.SourceVersion} does not exist.")
                            {
                                Visible = sourceItem == null
                            },
                            new InfoBox(InfoBoxType.Error, $"{this.ItemName} v{this.TargetVersion} does not exist.")
                            {
                                Visible = targetItem == null
                            }
                        ),
                        new FlexActionButtonContainer(new CloseModalButtonLink())
                    )
                );

                return;
            }

            // The two dropdowns are separate controls that list the same versions in enumeration
            // order.
            var sourceVersions = new Select(allVersions.Select(s => new Option(s)));
            var targetVersions = new Select(allVersions.Select(s => new Option(s)));

            // The diff compares the complete text of both versions; DarkMode follows the page
            // setting.
            var diffEditor = new MonacoDiffEditor(sourceItem.ReadAllText(), targetItem.ReadAllText()) {
                DarkMode = this.IsDarkModeEnabled,
                FileName = this.ItemName
            };

            var editor = new FlexPopupEditor(
                new Div(
                    new Div(
                        new H2($"Differences between #{this.SourceVersion} ({WUtil.FormatUtcDateTime(sourceItem.LastWriteTime.UtcDateTime)}) and #{this.TargetVersion} ({WUtil.FormatUtcDateTime(targetItem.LastWriteTime.UtcDateTime)})"),
                        new Div(
                            new Span("Compare version "),
                            sourceVersions,
                            new Span(" with "),
                            targetVersions
                        ) {
                            Class = "item-versions"
                        }
                    ) {
                        Class = "script-header"
                    },
                    new Div(diffEditor) {
                        Class = "flex-content"
                    }
                ),
                new FlexActionButtonContainer(new CloseModalButtonLink())
            ) {
                ID = "compare-raft-items-modal"
            };

            // The filter keys match the query-argument names, so the two dropdowns feed
            // SourceVersion and TargetVersion.
            this.HeadContent.Add(
                new SimpleFilter(diffEditor)
                {
                    { "SourceVersion", sourceVersions },
                    { "TargetVersion", targetVersions }
                }
            );

            this.MainContent.Add(editor);
        }
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // The privilege is checked in the scope of this item's ApplicationId.
        WebUserContext.ValidatePrivileges(
            this.RaftItemId.ItemType == RaftItemType.GlobalVariables ? BuildMasterSecuredTask.Rafts_ManageRafts : BuildMasterSecuredTask.Rafts_ManageRafts,
            applicationId: this.ApplicationId
        );
    }

    protected override void AddSideBySideResources()
    {
        // The base stylesheet is always included; the dark-mode sheet is added after it only when
        // dark mode is on.
        this.IncludeClientResource(new StylesheetResource("compareraftitemversionspage.cs.css"));

        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("compareraftitemversionspage.cs.darkmode.css"));
    }
}
