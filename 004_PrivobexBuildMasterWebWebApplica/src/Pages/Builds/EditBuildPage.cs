/*
 * Lets a user edit an existing build from a modal page: its number, release or pipeline, and its
 * Git, CI, Docker and package metadata. The build is loaded once, lazily, from the query-string
 * id. That one load supplies both the application id used for security and the values that
 * pre-fill the form. A build that is not active gets a read-only summary with a link to change its
 * status. An active build gets editable controls whose Save postback writes every change in one
 * transaction and then closes the modal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility.Git;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    /// <summary>
    /// Access requires the Builds_ManageBuild task, and the class also exposes the build's
    /// application id through ISecuredByApplicationShim.
    /// </summary>
    [CanonicalUrl("/builds/edit")]
    [ModalPage]
    [PageTitle("Edit Build Properties")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
    internal sealed class EditBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Bound from the query string after construction, which is why the build lookup below is
        /// deferred rather than run in the constructor.
        /// </summary>
        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Caches the build so the security shim and CreateChildControlsAsync share a single
        /// database lookup.
        /// </summary>
        private readonly Lazy<Builds_Extended> getBuild;

        public EditBuildPage()
        {
            // The lambda reads BuildId on first access to Value, by which point the query-string
            // argument has been bound.
            this.getBuild = new Lazy<Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        /// <summary>
        /// The null-conditional yields null when no build with this id is found.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

        /// <summary>
        /// The argument name comes from nameof(BuildId), so it stays in step with the query-string
        /// property; BuildUrl(42) carries BuildId=42.
        /// </summary>
        public static string BuildUrl(int buildId)
        {
            return HttpArgumentProvider.BuildUrl<EditBuildPage>(SimplePageBase.Arg(nameof(BuildId), buildId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var build = this.getBuild.Value;

            // Only the exact status name "Active" allows editing. Any other status shows the
            // stored values, with an italic "not set" where release or pipeline is null.
            if (build.BuildStatus_Name != "Active")
            {
                this.MainContent.Add(
                    InfoBox.Warning($"Build {build.Build_Number} has been {build.BuildStatus_Name}, which means these fields cannot be changed."),
                    new SlimFormField("Build number:", build.Build_Number),
                    new SlimFormField("Release:", (object)build.Release_Name ?? new I("not set")),
                    new SlimFormField("Pipeline:", (object)build.Pipeline_Name ?? new I("not set")),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(EditBuildStatusPage.BuildUrl(this.BuildId), "Change Build Status") { Color = ButtonColor.Orange, Solid = false }
                        ),
                        new CloseModalButtonLink()
                    )
                );
                // Returning here means none of the editable controls or the Save handler exist for
                // a non-active build.
                return;
            }

            var txtBuildNumber = new AhTextInput
            {
                Value = build.Build_Number,
                MaxLength = 50,
                Required = true
            };

            // The blank option stands for "no release". The list holds only the application's
            // Active releases, keyed by release id as text.
            var ddlRelease = new Select(
                new Option("no release", ""),
                from r in await DB.Releases_GetReleasesSlimAsync(build.Application_Id, "Active")
                select new Option(r.Release_Name, r.Release_Id.ToString())
            );
            // Selection matches by text, so it relies on the option values also being
            // Release_Id.ToString().
            ddlRelease.SelectedValue = build.Release_Id.ToString();

            // Each pipeline option uses its application-relative id as both label and value, so
            // Save stores that form of the name.
            var ddlPipeline = new Select(
                new Option("no pipeline", ""),
                from p in PipelineCache.GetPipelinesAccessibleToApplication(build.Application_Id)
                let pipelineId = p.ToAppRelativeId(build.Application_Id)
                select new Option(pipelineId, pipelineId)
            );
            // Preselects the stored pipeline only when Pipeline_Name equals one of the
            // application-relative ids listed above.
            ddlPipeline.SelectedValue = build.Pipeline_Name;

            // Uniqueness is checked within whichever release is selected on the posted form, not
            // the build's stored release. A match on this same build passes, so leaving the number
            // unchanged is allowed.
            txtBuildNumber.ServerValidate = val =>
            {
                // An id that no longer resolves to a release gives a null release number, so the
                // lookup runs as if no release were chosen.
                var releaseNumber = string.IsNullOrEmpty(ddlRelease.SelectedValue) ? null : DB.Releases_GetReleaseSlimById(int.Parse(ddlRelease.SelectedValue))?.Release_Number;
                var existing = DB.Builds_GetBuild(build.Application_Id, releaseNumber, val);

                if (existing == null || existing.Build_Id == build.Build_Id)
                    return true;

                return new ValidationResults(false, "Build Number already exists");
            };

            var txtPGProject = new AhTextInput { Value = build.BuildConfiguration.PGProject, Placeholder = "not set" };
            var txtPGVersion = new AhTextInput { Value = build.BuildConfiguration.PGVersion, Placeholder = "not set" };
            // Stored values that print as "0" start empty so the placeholder shows. The scan date
            // must parse as a DateTime, and the two count fields below are validated as numbers.
            var txtPGLastScan = new AhTextInput { Value = AH.NullIf(build.BuildConfiguration.PGLastScan.ToString(), "0"), Placeholder = "not set", ServerValidate = v => { return DateTime.TryParse(v, out _) ? true : new ValidationResults(false, "DateTime format required"); } };
            var txtPGLastCount = new AhTextInput { Value = AH.NullIf(build.BuildConfiguration.PGLastCount.ToString(), "0"), Placeholder = "not set", Type = ValidationType.Number };
            var txtPGLastUnstable = new AhTextInput { Value = AH.NullIf(build.BuildConfiguration.PGLastUnstable.ToString(), "0"), Placeholder = "not set", Type = ValidationType.Number };

            var txtGitRepository = new AhTextInput { Value = build.GitRepository_Name, Placeholder = "not set" };
            // The same GitObjectId format is relied on in Save, where the text is converted to
            // bytes.
            var txtGitCommit = new AhTextInput { Value = build.GitCommit.ToString(), Placeholder = "not set", ServerValidate = v => { return GitObjectId.TryParse(v, out _) ? true : new ValidationResults(false, "Invalid Hash format"); } };
            var txtGitBranch = new AhTextInput { Value = build.GitBranch_Name, Placeholder = "not set", MaxLength = 250};
            var txtGitLastPullReqId = new AhTextInput { Value = build.BuildConfiguration.GitLastPullReqId, Placeholder = "not set" };
            var txtCIProject = new AhTextInput { Value = build.CIProject_Name, Placeholder = "not set" };
            var txtCIBuildId = new AhTextInput { Value = build.CIBuild_Id, Placeholder = "not set" };
            var txtDockerRepository = new AhTextInput { Value = build.DockerRepository_Name, Placeholder = "not set" };

            // The pipeline dropdown is visible only while the release selection is blank.
            // Otherwise "use release pipeline" replaces it, matching Save, which stores a pipeline
            // only when there is no release. Category groups the metadata fields.
            this.MainContent.Add(
                InfoBox.Warning("Editing these properties may yield unintended consequences, such as having build numbers out of order or deployments to stages in a different pipeline/release."),
                new SlimFormField("Build number:", txtBuildNumber),
                new SlimFormField("Release:", ddlRelease),
                new SlimFormField(
                    "Pipeline:",
                    new Hideable(ddlPipeline)
                    {
                        Hideable.ShowIf(ddlRelease, "")
                    },
                    new Hideable(new Span("use release pipeline"))
                    {
                        Hideable.HideIf(ddlRelease, "")
                    }
                ),
                new SlimFormField("Git repository:", txtGitRepository) { Category = "Git Metadata" },
                new SlimFormField("Git branch:", txtGitBranch) { Category = "Git Metadata" },
                new SlimFormField("Git commit:", txtGitCommit) { Category = "Git Metadata" },
                new SlimFormField("Pull request ID:", txtGitLastPullReqId) { Category = "Git Metadata" },
                new SlimFormField("CI Project:", txtCIProject) { Category = "CI Metadata" },
                new SlimFormField("CI BuildId:", txtCIBuildId) { Category = "CI Metadata" },
                new SlimFormField("Docker Repository:", txtDockerRepository) { Category = "Docker" },
                new SlimFormField("ProGet project:", txtPGProject) { Category = "Packages Metadata" },
                new SlimFormField("ProGet release:", txtPGVersion) { Category = "Packages Metadata" },
                new SlimFormField("Last Scan date:", txtPGLastScan) { Category = "Packages Metadata" },
                new SlimFormField("Package count:", txtPGLastCount) { Category = "Packages Metadata" },
                new SlimFormField("Unstable count:", txtPGLastUnstable) { Category = "Packages Metadata" },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditBuildStatusPage.BuildUrl(this.BuildId), "Change Build Status") { Color = ButtonColor.Orange, Solid = false }
                    ),
                    new PostBackButtonLink("Save", async () =>
                    {
                        // Every write below goes through this one context. CommitTransaction is
                        // reached only after all of them have completed without throwing.
                        using var context = new DB.Context();
                        context.BeginTransaction();

                        // Re-reads the release inside the transaction. If the selected id no
                        // longer exists, releaseId becomes null and the build is saved without a
                        // release.
                        var releaseId = string.IsNullOrEmpty(ddlRelease.SelectedValue) ? null : context.Releases_GetReleaseSlimById(int.Parse(ddlRelease.SelectedValue))?.Release_Id;
                        // The number is trimmed before saving. A pipeline name is written only
                        // when no release is set, and a blank selection becomes null.
                        await context.Builds_UpdateBuildAsync(
                            buildId: build.Build_Id,
                            number: txtBuildNumber.Value.Trim(),
                            releaseId: releaseId,
                            pipelineName: releaseId == null ? AH.NullIf(ddlPipeline.SelectedValue, "") : null
                        );

                        // A blank commit field clears the commit. Otherwise the hash text is
                        // converted to its byte form for storage.
                        var commitHash = AH.NullIf(txtGitCommit.Value, "");
                        await context.Builds_SetGitInfoAsync(
                            buildId: build.Build_Id,
                            repositoryName: AH.NullIf(txtGitRepository.Value, ""),
                            branchName: AH.NullIf(txtGitBranch.Value, ""),
                            commit: commitHash != null ? new GitObjectId(commitHash).ToArray() : null
                        );

                        // Blank CI project or build id fields are stored as null rather than empty
                        // strings.
                        await context.Builds_SetCIInfoAsync(
                            buildId: build.Build_Id,
                            projectName: AH.NullIf(txtCIProject.Value, ""),
                            buildSource: AH.NullIf(txtCIBuildId.Value, "")
                        );

                        await context.Builds_SetDockerInfoAsync(
                            buildId: build.Build_Id,
                            repositoryName: AH.NullIf(txtDockerRepository.Value, "")
                        );

                        // Writes the edits onto the cached build's configuration object, which is
                        // then serialized as a whole, so fields not on the form keep their loaded
                        // values.
                        build.BuildConfiguration.PGProject = AH.NullIf(txtPGProject.Value, "");
                        build.BuildConfiguration.PGVersion = AH.NullIf(txtPGVersion.Value, "");
                        build.BuildConfiguration.GitLastPullReqId = AH.NullIf(txtGitLastPullReqId.Value, "");
                        // A blank or unparsable count falls back to 0, which the form later shows
                        // as empty again.
                        build.BuildConfiguration.PGLastCount = AH.ParseInt(txtPGLastCount.Value) ?? 0;
                        build.BuildConfiguration.PGLastScan = AH.ParseDate(txtPGLastScan.Value);
                        build.BuildConfiguration.PGLastUnstable = AH.ParseInt(txtPGLastUnstable.Value) ?? 0;

                        // Replaces the stored configuration with the XML serialization of the
                        // updated object.
                        await context.Builds_SetBuildConfigAsync(
                            buildId: build.Build_Id,
                            config: Persistence.SerializeToPersistedObjectXml(build.BuildConfiguration)
                        );

                        context.CommitTransaction();
                        // The modal closes only after the commit.
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
