/*
 * Lets a user run one of five diagnostic operations against an issue tracker project stored as a
 * secure resource, and shows the resulting log. CreateChildControls loads the resource, rejects
 * anything that is not an application-scoped IssueTrackerProject, and checks the
 * Issues_ManageIssues privilege. It then builds a test selector and inputs whose visibility
 * follows the selected value through Hideable.ShowIf. The Test postback handler subscribes to the
 * project's MessageLogged event to collect messages into a StringBuilder. It dispatches on the
 * selected value and finally writes the log into a textarea inside the previously hidden output
 * div. Failures inside each operation are logged and stored on LastSync and LastSyncError rather
 * than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker
{
    [CanonicalUrl("/administration/issue-sources/test")]
    [ModalPage]
    [PageTitle("Troubleshoot Issue Tracker Project")]
    internal sealed class TroubleshootIssueTrackerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Required; identifies the secure resource that holds the issue tracker project.
        /// </summary>
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        public static string BuildUrl(int secureResourceId)
        {
            return HttpArgumentProvider.BuildUrl<TroubleshootIssueTrackerPage>(
                Arg(nameof(SecureResourceId), secureResourceId)
            );
        }

        protected override void CreateChildControls()
        {
            var projectInfo = DB.SecureResources_GetSecureResource(this.SecureResourceId);
            // The pattern binds project, and every test below runs against that instance.
            if (projectInfo.Resource is not IssueTrackerProject project)
                throw new ArgumentException($"{projectInfo.SecureResource_Name} (ID=${projectInfo.SecureResource_Id}) is not a {nameof(IssueTrackerProject)}", nameof(projectInfo));
            // An application is needed because the privilege check, the release lookup and the
            // credential resolution are all scoped to it.
            if (projectInfo.Application_Id == null)
                throw new ArgumentException("Globally scoped issue tracker proejcts are not supported", nameof(projectInfo));

            // The service supplies the display names used in option labels, field labels and log
            // messages.
            var service = IssuesUtil.GetService(project);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues, null, projectInfo.Application_Id, null, null);

            // These option values are the strings matched both by the ShowIf rules and by the Test
            // handler, so a change to one value must be made in both places.
            var ddTest = new Select(
                new Option("Test pulling issues (does not sync)", "enumerate"),
                new Option("Ensure " + service.VersionDisplayName + " exists (create/update)", "version"),
                new Option("Transition issues (change status)", "transition"),
                new Option("List recent " + service.VersionDisplayName + "s", "list-versions"),
                new Option("List " + service.ProjectDisplayName + " fields", "fields")
            );

            // Suggestions come only from the application's releases with status "Active".
            var txtReleaseNumber = new AhTextInput
            {
                Placeholder = "ex: 1.0.1",
                AutoCompleteValues = DB.Releases_GetReleasesSlim(applicationId: projectInfo.Application_Id, releaseStatus: "Active")
                    .Select(r => r.Release_Number!)
            };

            var txtVersion = new AhTextInput
            {
                Placeholder = "ex: 1.0.1"
            };

            // The label comes from the service, and Checked is passed as the closed flag of the
            // version being ensured.
            var chkClosed = new AhCheckboxInput(service.VersionClosedDescription);

            // Hidden until the Test handler has added the log textarea.
            var divOutput = new Div
            {
                Class = "output",
                Visible = false
            };

            var txtFromStatus = new AhTextInput
            {
                Placeholder = "e.g. Awaiting Deployment"
            };

            // ServerValidateIfNullOrEmpty makes the validator run even on empty input; it fails
            // with "Required" only when the "transition" test is selected and the value is empty.
            var txtToStatus = new AhTextInput
            {
                Placeholder = "e.g. Awaiting testing",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => new ValidationResults(ddTest.SelectedValue != "transition" || !string.IsNullOrEmpty(val), "Required")
            };

            var txtComment = new AhTextInput
            {
                Placeholder = "e.g. updated by BuildMaster"
            };

            // Despite its name, this holds the project's full name, which is shown as the Source.
            string options = IssuesUtil.FullProjectName(project);

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, $"This page is intended to troubleshoot connections to your issue tracker project. While these tests will not update any information inside of BuildMaster, the \"Ensure {service.VersionDisplayName}\" and \"Transition issues\" tests may modify data on your issue tracker project. "),
                new SlimFormField("Source: ", options),

                new SlimFormField("Test to run: ", ddTest),

                new Hideable(
                    new Div(new SlimFormField("BuildMaster Release Number:", txtReleaseNumber))
                )
                {
                    // A release number is needed by both enumerate and transition, since both
                    // reach the release lookup in the handler's final branch.
                    Hideable.ShowIf(ddTest, "enumerate"),
                    Hideable.ShowIf(ddTest, "transition")
                },

                new Hideable(
                    new Div(
                        new SlimFormField("From status:", txtFromStatus),
                        new SlimFormField("To status:", txtToStatus),
                        new SlimFormField("Comment:", txtComment)
                    )
                )
                {
                    // Status and comment fields apply only to the transition test.
                    Hideable.ShowIf(ddTest, "transition")
                },

                new Hideable(
                    new Div(
                        new SlimFormField(service.ServiceName + " " + service.VersionDisplayName + ":", txtVersion),
                        new SlimFormField("Options:", chkClosed)
                    )
                )
                {
                    // The version name and closed flag apply only to the "version" test.
                    Hideable.ShowIf(ddTest, "version")
                },

                divOutput,

                new ActionButtonContainer(
                    new PostBackButtonLink("Test", async () =>
                    {
                        // Collects every message raised through MessageLogged, plus details of any
                        // exception that reaches the outer catch.
                        var log = new StringBuilder();
                        try
                        {
                            // The handler is attached on each postback, and the lambda writes into
                            // this request's log.
                            project.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                            if (ddTest.SelectedValue == "version")
                            {
                                try
                                {
                                    await project.EnsureVersionAsync(new IssueTrackerVersion(txtVersion.Value, chkClosed.Checked), new Privobex.Extensibility.Credentials.CredentialResolutionContext(projectInfo.Application_Id, null), this.Context.CancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    // The error is recorded on the project as its last sync error
                                    // with the current UTC time, and is not rethrown.
                                    LogSink.LogError(project, $"An error occured while ensuring {service.VersionDisplayName} from {IssuesUtil.FullProjectName(project)}: {ex.Message}");
                                    project.LastSync = DateTime.UtcNow;
                                    project.LastSyncError = ex.Message;
                                }
                            }
                            else if (ddTest.SelectedValue == "fields")
                            {
                                try
                                {
                                    // Only projects implementing IVersionFieldProvider can list
                                    // fields; any other project just logs a debug line.
                                    if (project is IVersionFieldProvider fieldProvider)
                                    {
                                        LogSink.LogDebug(project, "Enumerating fields...");
                                        // The fields arrive as an async stream with no length, so
                                        // they are counted as they arrive to report the case where
                                        // none are found.
                                        var count = 0;
                                        var fields = fieldProvider.EnumerateVersionFieldsAsync(new Privobex.Extensibility.Credentials.CredentialResolutionContext(projectInfo.Application_Id, null), this.Context.CancellationToken);
                                        await foreach (string fieldName in fields)
                                        {
                                            LogSink.LogInformation(project, $"Field: \"{fieldName}\"");
                                            count++;
                                        }
                                        if (count == 0) LogSink.LogInformation(project, "No elligible fields found.");
                                    }
                                    else
                                    {
                                        LogSink.LogDebug(project, "Project type does not support enumerating fields...");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogSink.LogError(project, $"An error occured while ensuring {service.VersionDisplayName} from {IssuesUtil.FullProjectName(project)}: {ex.Message}");
                                    project.LastSync = DateTime.UtcNow;
                                    project.LastSyncError = ex.Message;
                                }
                            }
                            else if (ddTest.SelectedValue == "list-versions")
                            {
                                try
                                {
                                    LogSink.LogDebug(project, "Requesting latest 5 versions...");
                                    // Asks for a fixed five most recent versions, each of which is
                                    // logged as open or closed.
                                    var versions = await project.GetRecentVersionsAsync(new Privobex.Extensibility.Credentials.CredentialResolutionContext(projectInfo.Application_Id, null), 5, this.Context.CancellationToken);
                                    foreach (var version in versions)
                                    {
                                        LogSink.LogInformation(project, version.Version + " (" + (version.IsClosed ? "closed" : "open") + ")");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogSink.LogError(project, $"An error occured while ensuring {service.VersionDisplayName} from {IssuesUtil.FullProjectName(project)}: {ex.Message}");
                                    project.LastSync = DateTime.UtcNow;
                                    project.LastSyncError = ex.Message;
                                }
                            }
                            else
                            {
                                // Reached for "enumerate", "transition" and any other value.
                                LogSink.LogDebug(project, "Loading release...");

                                // The release is looked up by number within the project's
                                // application; if none matches, only an error is logged and the
                                // tracker is not called.
                                var release = DB.Releases_GetReleaseSlim(projectInfo.Application_Id, txtReleaseNumber.Value);
                                if (release is null)
                                {
                                    LogSink.LogError(project, $"Release {txtReleaseNumber.Value} not found");
                                }
                                else
                                {
                                    var context = new SimpleBuildMasterContext(applicationId: projectInfo.Application_Id, releaseId: release.Release_Id);
                                    // The query filter is built outside the inner try, so a
                                    // failure here reaches the outer catch and is logged with its
                                    // full stack trace.
                                    var query = await project.CreateQueryFilterAsync(new BuildMasterVariableEvaluationContext(context, null)).ConfigureAwait(false);
                                    var enumerationContext = new IssuesEnumerationContext(query, context);

                                    try
                                    {
                                        if (ddTest.SelectedValue == "transition")
                                        {
                                            LogSink.LogDebug(project, $"Transitioning issues in {IssuesUtil.FullProjectName(project)} from {txtFromStatus.Value} to {txtToStatus.Value} ...");
                                            await project.TransitionIssuesAsync(txtFromStatus.Value, txtToStatus.Value, txtComment.Value, enumerationContext, this.Context.CancellationToken).ConfigureAwait(false);
                                            LogSink.LogInformation(project, "Transitioned issues.");
                                        }
                                        else
                                        {
                                            LogSink.LogDebug(project, "Pulling issues from " + IssuesUtil.FullProjectName(project) + "...");
                                            // All issues are pulled into a list only to report how
                                            // many were found.
                                            var issues = await project.EnumerateIssuesAsync(enumerationContext, this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken).ConfigureAwait(false);
                                            LogSink.LogInformation(project, $"Found {issues.Count} issues.");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogSink.LogError(project, "An error occurred while pulling issues from " + IssuesUtil.FullProjectName(project) + ": " + ex.Message);
                                        project.LastSync = DateTime.UtcNow;
                                        project.LastSyncError = ex.Message;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures not handled by the inner blocks, such as the
                            // release lookup or query filter creation, and logs both the message
                            // and the full exception text.
                            log.AppendLine($"[Error]: {ex.Message}");
                            log.AppendLine(ex.ToString());
                        }

                        // The complete log is shown in a textarea, and the output div is made
                        // visible.
                        divOutput.Controls.Add(new Element("textarea", log.ToString()));
                        divOutput.Visible = true;
                    }), new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty; the privilege check happens in CreateChildControls, once the resource's
        /// application is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            // Adds this page's stylesheet.
            this.IncludeClientResource(new StylesheetResource("/pages/connections/issuetracker/troubleshootissuetrackerpage.cs.css"));
        }
    }
}
