/*
 * Sets up a NuGet package application from a modal page. It finds the Git connection, asks for a
 * package ID, an initial version and build settings, and on a valid postback writes a build
 * script, two repackage scripts and a release pipeline, then creates the first release.
 * Applications with any other target are only reactivated and sent back to their overview. After
 * either path the application is reactivated, the cache is cleared and the modal closes, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using static Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.CreatePipelinePage;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    /// <summary>
    /// Only users allowed to manage applications can open this page, and it opens as a modal at
    /// least 500 high.
    /// </summary>
    [CanonicalUrl("/administration/applications/new/nuget-package")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [ModalPage(MinimumHeight = 500)]
    internal sealed class ConfigureNuGetPackagePattern : BuildMasterSimplePage, ISecuredByApplication
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }
        /// <summary>
        /// When given, this names the Git connection to use; when absent, the application's single
        /// connection is used.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? SecureResourceId { get; set; }

        /// <summary>
        /// Leaving secureResourceId null sends the page down the single-connection lookup.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int? secureResourceId = null) => BuildUrlBase<ConfigureNuGetPackagePattern>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));

        protected async override Task CreateChildControlsAsync()
        {
            // An ID that is not in the application cache ends the request with an argument error.
            var application = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new HttpArgumentException(nameof(ApplicationId), $"Application ID={this.ApplicationId} does not exist");

            // Only package applications (the ProGetNuGet target of the deploy page, one value with the
            // NuGetPackage target of the onboarding link) are set up here. Any other application is
            // reactivated and returned to its overview without any scripts being created.
            if (application.ApplicationConfiguration.Target != ApplicationTarget.ProGetNuGet)
            {
                // Call the DB to reactivate the application,
                // clear the cache, and redirect back to the application's overview page
                DB.Applications_ReactivateApplication(this.ApplicationId);
                // The cache is cleared after reactivation so the overview page loads the new
                // state, not a stale copy.
                ApplicationCache.Invalidate();
                this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));
                return;
            }

            GitConnection gitConnection;
            if (!SecureResourceId.HasValue)
            {
                var gitRepos = GitConnection.GetConnections(this.ApplicationId).ToList();
                // Both zero and several connections fail, because the page cannot choose one on
                // its own.
                if (gitRepos.Count != 1)
                    throw new InvalidOperationException("This application must have exactly one Git connection. To resolve this, navigate to Settings and ensure there is one connection.");

                gitConnection = gitRepos[0];
            }
            else
            {
                gitConnection = GitConnection.FromSecureResourceId(SecureResourceId.Value) ?? throw new ArgumentException(nameof(SecureResourceId));
            }

            // The package ID starts as the application name and cannot be left empty.
            var txtPackageName = new AhTextInput { Required = true, Value = application.Application_Name };

            // The "0.0.0" placeholder is also the version used when this box is left blank.
            var txtReleaseNumber = new AhTextInput
            {
                Placeholder = "0.0.0",
                ServerValidate = val =>
                {
                    // A null result means the text could not be parsed as a version at all.
                    var release = UniversalPackageVersion.TryParse(val);
                    if (release == null)
                    {
                        return new ValidationResults(false, "Expected a 3-part semantic version, such as 4.3.0");
                    }
                    else if (release.Prerelease != null || release.Build != null)
                    {
                        // A pre-release or build part is rejected because the repackage scripts
                        // append their own "-ci", "-rc" and build-number suffixes.
                        return new ValidationResults(false, "Expected a 3-part version, like 2.0.0. A pre-release segment will be added during the build process.");
                    }
                    else if (release.ToString() != val)
                    {
                        // The parse succeeded, but the typed text differs from its canonical form,
                        // so the canonical text is offered as the value to enter.
                        return new ValidationResults(false, "Invalid format; try entering " + release.ToString());
                    }
                    else
                    {
                        return true;
                    }
                }
            };

            var nugetBuidEditor = new CreateNuGetBuildEditor(true);
            // The editor must be initialized with the connection before CreateEditorControl and
            // CreateScript are called on it.
            await nugetBuidEditor.InitializeAsync(this, gitConnection);


            this.MainContent.Add([
                new CuteInfoBox(
                    "Let's prepare your NuGet Package for CI/CD!",
                    "After entering the NuGet package and project information below, an initial Build Script, Repackage Script, Pipeline, and Release will be created. You can edit the Build Script and other items later.",
                    "nuget-hold.svg"
                ),
                new SlimFormField("Package ID:", txtPackageName)
                {
                    HelpText = "This is used by other .NET projects to reference your package, and is the <id> element of the .nuspec file. It's generally the assembly name. "
                },
                new SlimFormField("Initial version:", txtReleaseNumber),
                nugetBuidEditor.CreateEditorControl(),
                new ActionButtonContainer(
 			        new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel", null),
                    new PostBackButtonLink(
                        "Complete Initial Configuration", 
                        () =>
                        {
                            // Nothing is written if any field, including the version check above,
                            // fails validation.
                            if (!this.IsValid)
                                return;

                            // PackageId must be set first, because CreateScript and
                            // RepackageAction both read it.
                            nugetBuidEditor.PackageId = txtPackageName.Value;

                            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(
                                new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "Build"),
                                nugetBuidEditor.CreateScript()
                            );

                            // The "Deploy-RC" script repackages "$ReleaseNumber-ci.$BuildNumber"
                            // as "$ReleaseNumber-rc.$BuildNumber".
                            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(
                                new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "Deploy-RC"),
                                RepackageAction("ci", "rc")
                            );
                            // The "Deploy" script passes null, so "$ReleaseNumber-rc.$BuildNumber"
                            // becomes plain "$ReleaseNumber".
                            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(
                                new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "Deploy"),
                                RepackageAction("rc", null)
                            );

                            // The pipeline is stored as JSON under the name "Release", the same
                            // pipeline name the release below is created with.
                            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(
                                new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.Pipeline, "Release"),
                                Templates.ProGetPackage().ToJson()
                            );

                            // A blank version falls back to the placeholder, so the first release
                            // is 0.0.0.
                            DB.Releases_CreateOrUpdateRelease(this.ApplicationId, AH.CoalesceString(txtReleaseNumber.Value, txtReleaseNumber.Placeholder), "Release", null);
                            DB.Applications_ReactivateApplication(this.ApplicationId);
                            ApplicationCache.Invalidate();
                            // The modal closes only after the data is written and the cache is
                            // cleared.
                            this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));

                            // This is a local function called above its declaration. It uses the
                            // editor captured by the lambda, so it sees the PackageId set earlier.
                            string RepackageAction(string ver, string? newVer)
                            {
                                // For example, "rc" becomes "-rc.$BuildNumber". With null,
                                // NewVersion is "$ReleaseNumber" with no suffix.
                                if (newVer != null) newVer = '-' + newVer + ".$BuildNumber";
                                // PublishFeed and PackageId are marked non-null here. PackageId
                                // was set before this call, and PublishFeed is taken from the
                                // editor's state.
                                var action = new ActionStatement(
                                    "ProGet::Repackage",
                                    new Dictionary<string, string>
                                    {
                                        ["PackageSource"] = nugetBuidEditor.PublishFeed!,
                                        ["Name"] = nugetBuidEditor.PackageId!,
                                        ["Version"] = "$ReleaseNumber-" + ver + ".$BuildNumber",
                                        ["NewVersion"] = "$ReleaseNumber" + newVer,
                                    },
                                    null,
                                    null
                                );
                                // The single action is wrapped in a scoped block and written out
                                // as script text, which becomes the content of the stored item.
                                var program = new ScopedStatementBlock([action]);
                                using var sw = new StringWriter();
                                program.Write(new ScriptWriter(sw));
                                return sw.ToString();
                            }
                        }
                    )
                )
            ]);
        }
    }
}
