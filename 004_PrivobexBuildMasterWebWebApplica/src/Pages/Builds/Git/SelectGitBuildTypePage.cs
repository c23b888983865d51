/*
 * Offers a modal pick list of build types for a Git build: releases, pipelines and raft scripts or
 * tasks, as returned by GetBuildTypes. A CreateGitBuildPage reaches this page through BuildUrl,
 * which copies that page's application, repository, branch and commit into the query string. Each
 * item links back to CreateGitBuildPage with those same values plus the id of the chosen release,
 * pipeline or script, so the earlier choices survive the round trip. The ShowAllOptions flag is
 * handed to GetBuildTypes, and a separate button leads to the classic create-build page.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git
{
    [ModalPage]
    [PageTitle("Select Build Type")]
    [CanonicalUrl("/builds/git/create/select-type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
    internal sealed class SelectGitBuildTypePage : CreateBuildPageBase
    {
        /// <summary>
        /// This is the repository connection picked earlier. Every item link passes it back
        /// unchanged.
        /// </summary>
        [QueryStringArgument]
        public int SecureResourceId { get; set; }
        /// <summary>
        /// Branch and Commit may be absent. They are carried through to the item links as received.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Branch { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Commit { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool ShowAllOptions { get; set; }

        /// <summary>
        /// The showAllOptions value defaults to null and is passed through as an argument.
        /// </summary>
        public static string BuildUrl(CreateGitBuildPage page, bool? showAllOptions = null) => HttpArgumentProvider.BuildUrl<SelectGitBuildTypePage>(
            Arg("ApplicationId", page.ApplicationId),
            Arg("SecureResourceId", page.SecureResourceId),
            Arg("Branch", page.Branch),
            Arg("Commit", page.Commit),
            Arg("ShowAllOptions", showAllOptions)
        );

        protected override void CreateChildControls()
        {
            // Materialized once, so the count checks and the pick list below use the same items.
            var buildTypes = GetBuildTypes(this.ApplicationId, this.ShowAllOptions).ToList();
            // Even with no items, the empty pick list and both buttons are still added after the
            // error box.
            if (buildTypes.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new H2("No Build Options Found"),
                        new P("This project does not have any build scripts, pipelines, or releases.")
                    )
                );
            }
            else if (buildTypes.Count == 1)
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new H2("Build Options Found"),
                        new P("This project does not have any build scripts, pipelines, or releases.")
                    )
                );
            }

            // Items keep the order in which GetBuildTypes produced them.
            this.MainContent.Add(
                new PickList2(buildTypes.Select(this.GetPickListItem)),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(CreateBuildPage.BuildUrl(this.ApplicationId.Id, null, true), "Use Classic (v7) UI...")
                        {
                            Color = ButtonColor.LightGray,
                            Solid = false
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Build types arrive as plain objects and are told apart by their runtime type. The first
        /// matching case builds the item.
        /// </summary>
        private PickListItem2 GetPickListItem(object o)
        {
            if (o is Releases_Slim r)
            {
                // The number is appended only when it differs from the name. Name "Spring" with
                // number "1.2" gives "Spring (1.2)", while name "1.2" with number "1.2" gives just
                // "1.2".
                var releaseName = r.Release_Name == r.Release_Number ? r.Release_Name : r.Release_Name + " (" + r.Release_Number + ")";

                return new PickListItem2(CreateGitBuildPage.BuildUrl(this.ApplicationId, this.Branch, this.Commit, secureResourceId: this.SecureResourceId, releaseId: r.Release_Id), "Create Build in Release " + releaseName, $"This release uses the \"{r.Pipeline_Name}\" pipeline.")
                {
                    IconUrl = "/resources/images/icons/22/release.png"
                };
            }
            else if (o is PipelineLoadResults p)
            {
                var url = CreateGitBuildPage.BuildUrl(this.ApplicationId, this.Branch, this.Commit, secureResourceId: this.SecureResourceId, pipelineId: p.PipelineId);
                var title = "Create Using \"" + p.Name + "\" Pipeline";
                // Without a description, the first stage's name is quoted. A pipeline with no
                // stages yields empty quotes.
                var desc = p.Pipeline.Description ?? $"The first stage of this pipeline is \"{p.Pipeline.Stages.FirstOrDefault()?.Name}\".";
                return new PickListItem2(url, title, desc)
                {
                    IconUrl = "/resources/images/icons/22/pipeline.png"
                };
            }
            else if (o is RaftItemLoadResults sc)
            {
                // Script metadata is looked up only for Script items. Other raft items fall back
                // to sc.Name for the title and get no summary.
                var si = sc.Item.ItemType == RaftItemType.Script ? Scripting.GetScriptInfo(sc.RaftItemId) : null;

                return new PickListItem2(
                    CreateGitBuildPage.BuildUrl(this.ApplicationId, this.Branch, this.Commit, secureResourceId: this.SecureResourceId, buildScriptId: sc.RaftItemId),
                    "Run \"" + (si?.FileName ?? sc.Name) + "\" Script",
                    AH.NullIf(si?.Summary + ". ", ". ") + "This will not use a pipeline or a release, but you can select one later."
                )
                {
                    IconUrl = si?.Language?.Icon != null ? ScriptIconHandler.BuildUrl(si.Language.FileExtension!) : sc.Item.ItemType == RaftItemType.Task ? ScriptIconHandler.BuildUrl(".otter") : null
                };
            }
            else
            {
                // Any object outside the three handled types stops rendering with this exception.
                throw new ArgumentOutOfRangeException(nameof(o));
            }
        }
    }
}
