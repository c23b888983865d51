/*
 * Builds a modal page for deploying a build that is not yet tied to a pipeline or a release.
 * Without a script id, it lists the options returned by ListApplicableReleasesAndPipelines.
 * Picking a release or pipeline rewrites the build record and closes the modal, while picking a
 * script reloads this page with that script id in its URL. With a script id, it shows a server
 * picker and a button that runs an ad hoc deployment inside a transaction. The lazily loaded build
 * record is shared by the application access check, the guards and both control sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy
{
    /// <summary>
    /// Modal page whose query string selects its mode: a build id alone shows the option list, and
    /// a build id plus a deploy script id shows the deploy form.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/projects/builds/deploy")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_DeployBuild)]
    [PageTitle("Deploy Build")]
    internal sealed class DeployBuildPage : BuildMasterSimplePage, ISecuredByApplication
    {
        /// <summary>
        /// Holds the build record so that the access check and CreateChildControls share one lookup
        /// per request.
        /// </summary>
        private readonly Lazy<Data.Tables.Builds_Extended> buildLazy;

        public DeployBuildPage()
        {
            // The lambda runs on the first read of Build, after the query string has set BuildId.
            this.buildLazy = new Lazy<Data.Tables.Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int BuildId { get; set; }

        /// <summary>
        /// Null selects the option list; any other value selects the deploy form for that raft
        /// item.
        /// </summary>
        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId DeployScriptId { get; set; }

        public Data.Tables.Builds_Extended Build => this.buildLazy.Value;

        /// <summary>
        /// Access is checked against the application that owns the requested build.
        /// </summary>
        ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)this.Build?.Application_Id;

        /// <summary>
        /// Builds a URL without a script id, so the page opens in option-list mode.
        /// </summary>
        public static string BuildUrl(Data.Tables.Builds_Extended b) => BuildUrl(b.Build_Id, null);

        /// <summary>
        /// Also used by the script items in the pick list, which is how choosing a script reloads
        /// this page in deploy mode.
        /// </summary>
        private static string BuildUrl(int buildId, RaftItemId buildScriptId)
        {
            return HttpArgumentProvider.BuildUrl<DeployBuildPage>(Arg(nameof(BuildId), buildId), Arg(nameof(DeployScriptId), buildScriptId));
        }

        protected override void CreateChildControls()
        {
            // The three guards run before any controls are built, so neither mode can attach a
            // build that already has a pipeline or a release.
            if (this.Build == null)
                throw new InvalidOperationException($"Build ID (ID={this.BuildId}) is not found.");

            if (!string.IsNullOrEmpty(this.Build.Pipeline_Name))
                throw new InvalidOperationException("This build is already in a pipeline.");
            if (this.Build.Release_Id != null)
                throw new InvalidOperationException("This build is already in a release.");

            this.Title = "Deploy Build " + this.Build.Build_Number;

            if (this.DeployScriptId == null)
            {
                createSelectControls(this);
            }
            else
            {
                createDeployControls(this);
            }

            void createSelectControls(DeployBuildPage self)
            {
                // Passing returnAll: true lists releases, pipelines and scripts together instead
                // of stopping at the first kind found. Any other object, including a pipeline
                // result that is not valid or a raft item result whose Item is null, reaches the
                // default arm and throws.
                var ddl = new PickList2(from o in ListApplicableReleasesAndPipelines((ApplicationId)this.Build.Application_Id, returnAll: true)
                                        select o switch
                                        {
                                            Data.Tables.Releases_Slim r => new PickListItem2("Add Build to Release " + ((r.Release_Name == r.Release_Number) ? r.Release_Name : (r.Release_Name + " (" + r.Release_Number + ")")), "This release uses the \"" + r.Pipeline_Name + "\" pipeline.", new Action(() =>
                                            {
                                                // Keeps the build number and pipeline name, and sets
                                                // only the release id.
                                                DB.Builds_UpdateBuild(this.Build.Build_Id, this.Build.Build_Number, r.Release_Id, this.Build.Pipeline_Name);
                                                this.CloseModalWindow(true, null, null);
                                            })) { IconUrl = "/resources/images/icons/22/release.png" },
                                            PipelineLoadResults p when p.Valid => new PickListItem2("Add to \"" + p.Name + "\" Pipeline", p.Pipeline.Description ?? ("The first stage of this pipeline is \"" + p.Pipeline.Stages.FirstOrDefault()?.Name + "\"."), new Action(() =>
                                            {
                                                // Keeps the release id, which the guard above leaves
                                                // null, and stores the pipeline id relative to the
                                                // build's application.
                                                DB.Builds_UpdateBuild(this.Build.Build_Id, this.Build.Build_Number, this.Build.Release_Id, p.PipelineId.ToAppRelativeId((ApplicationId)this.Build.Application_Id));
                                                this.CloseModalWindow(true, null, null);
                                            })) { IconUrl = "/resources/images/icons/22/pipeline.png" },
                                            RaftItemLoadResults { Item: not null } i => createScriptItem(i),
                                            _ => throw new ArgumentOutOfRangeException("o")
                                        });

                // The info box is shown only when the pick list ends up with no child controls.
                this.MainContent.Add(
                    ddl,
                    new InfoBox(new H2("No Deployment Options"), new P("To Deploy a build, you'll need to ", new A(ListScriptsPage.BuildUrl((ApplicationId)this.Build.Application_Id), "create a Deploy script") { Target = "_top " }, " or ", new A(ListPipelinesPage.BuildUrl((ApplicationId)this.Build.Application_Id), "add a pipeline") { Target = "_top " }, ".")) { Visible = ddl.Controls.Count == 0 },
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                PickListItem2 createScriptItem(RaftItemLoadResults i)
                {
                    // Script info is read only for script items; OtterScript items get no summary and
                    // fall back to the item name.
                    var scriptInfo = i.Item.ItemType == RaftItemType.Script ? Scripting.GetScriptInfo(i.RaftItemId) : null;

                    // The first argument is this page's URL with the script id, so choosing the
                    // item switches to deploy mode.
                    return new PickListItem2(
                        BuildUrl(this.BuildId, i.RaftItemId),
                        "Run \"" + (scriptInfo?.FileName ?? i.Name) + "\" Script",
                        (AH.NullIf(scriptInfo?.Summary + ". ", ". ") ?? "") + "This will not use a pipeline or a release, but you can select one later.")
                    {
                        // A script whose language has no icon uses the OtterScript icon if the item
                        // is OtterScript, otherwise no icon.
                        IconUrl = scriptInfo?.Language?.Icon switch
                        {
                            null => (i.Item.ItemType == RaftItemType.OtterScript) ? ScriptIconHandler.BuildUrl(".otter") : null,
                            _ => ScriptIconHandler.BuildUrl(scriptInfo.Language.FileExtension)
                        }
                    };
                }
            }

            void createDeployControls(DeployBuildPage self)
            {
                using (new DB.Context())
                {
                    var ctlError = new Privobex.Web.Controls.InfoBox(InfoBoxType.Error)
                    {
                        Visible = false
                    };

                    // Each option's value is the server id as text, which the deploy handler
                    // parses back with int.Parse.
                    var ddlServer = new Select(
                        from s in DB.Servers_GetServers(null)
                        select new Option(s.Server_Name, s.Server_Id.ToString())
                    );

                    // The raft item id is resolved against the build's application and is also
                    // shown as the read-only Script field.
                    var scriptId = this.DeployScriptId.ToAppRelativeId((ApplicationId)this.Build.Application_Id);

                    // The lambda runs on postback when the button is clicked, not while the
                    // controls are built.
                    var deployButton = new PostBackButtonLink("Deploy Build", async () =>
                    {
                        using (var db = new DB.Context())
                        {
                            try
                            {
                                // The deployment and its records run inside one transaction on a
                                // fresh context.
                                db.BeginTransaction();

                                var model = new BuildModel(this.Build, db);
                                int executionId = await model.DeployAdHocBuildAsync(scriptId, int.Parse(ddlServer.SelectedValue), null);

                                // The modal is pointed at the execution page before the commit, so
                                // an exception from the commit still lands in the catch block.
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, null));
                                db.CommitTransaction();
                            }
                            catch (Exception ex)
                            {
                                // Rolling back discards any partial deployment records, and the
                                // form stays open with the error box made visible.
                                db.RollbackTransaction();

                                ctlError.Controls.Add(new P("Could not deploy build: " + ex.Message), new P("See the error log for details."));
                                ctlError.Visible = true;

                                Logger.Log(MessageLevel.Error, "Could not deploy build: " + ex.Message, "HTTP", ex.ToString(), ex);
                            }
                        }
                    });

                    this.MainContent.Add(
                        Privobex.Web.Controls.InfoBox.Info("TIP: Use a pipeline for more advanced deployment options, such as deploying to multiple servers or using resource pools."),
                        ctlError,
                        new SlimFormField("Script:", scriptId),
                        new SlimFormField("Server:", ddlServer),
                        new ActionButtonContainer(
                            deployButton,
                            new CloseModalButtonLink()
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Lazy iterator with tiered fallback: it yields active releases, then pipelines, then
        /// scripts, and unless returnAll is set it stops after the first tier that found anything.
        /// For example, with returnAll false an application with two active releases yields only
        /// those two.
        /// </summary>
        internal static IEnumerable<object> ListApplicableReleasesAndPipelines(ApplicationId applicationId, bool returnAll = false)
        {
            // Because this is an iterator, the context stays open until enumeration finishes or
            // the enumerator is disposed.
            using (var db = new DB.Context())
            {
                bool anyReleaseFound = false;

                var releases = db.Releases_GetReleasesSlim((int?)applicationId, "Active");

                foreach (var release in releases)
                {
                    anyReleaseFound = true;
                    yield return release;
                }

                // Pipelines are listed only when no active release exists, unless returnAll is
                // set.
                if (!returnAll && anyReleaseFound)
                    yield break;

                bool anyPlFound = false;

                foreach (var pl in PipelineCache.GetPipelinesAccessibleToApplication(applicationId, false, false))
                {
                    // A null pipeline, or one without stages, gives a null stage name and is
                    // skipped. The check is case-insensitive, so "build-ci" is skipped while
                    // "Integration" passes.
                    var stageName = pl.Pipeline?.Stages.FirstOrDefault()?.Name;
                    if (stageName == null || stageName.StartsWith("Build", StringComparison.OrdinalIgnoreCase) || stageName.StartsWith("Import", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // This flag is set before the release check below, so a pipeline already used
                    // by a release still blocks the script fallback even though it is not yielded.
                    anyPlFound = true;

                    // Compares each release's pipeline name with this pipeline's id made relative
                    // to that release's application.
                    if (releases.Any(r => r.Pipeline_Name == pl.ToAppRelativeId((ApplicationId)r.Application_Id)))
                        continue;

                    yield return pl;
                }

                if (!returnAll && anyPlFound)
                    yield break;

                using var raftSrc = new RaftItemSource(false);

                // Docker-target applications look for scripts starting with "BuildDockerImage".
                // All others, including an application not found in the cache, use "Deploy".
                string scriptPrefix = ApplicationCache.GetApplication(applicationId)?.ApplicationConfiguration.Target == ApplicationTarget.Docker ? "BuildDockerImage" : "Deploy";

                foreach (var scrRelPath in raftSrc.GetItems(applicationId, RaftItemType.Script, RaftItemType.OtterScript))
                {
                    // Items with a null name or without the prefix are dropped; matching ignores
                    // case, so "deploy-web" passes.
                    if (scrRelPath.Name?.StartsWith(scriptPrefix, StringComparison.OrdinalIgnoreCase) != true)
                        continue;

                    yield return scrRelPath;
                }
            }
        }
    }
}
