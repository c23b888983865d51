/*
 * Registers a generic Git repository for an application, as a modal form, and can create a
 * username/password credential for it in the same step. CreateChildControls builds the inputs and
 * attaches server validation: one check rejects a clashing credential name, and another connects
 * to the remote URL with the chosen credentials. The save action writes the optional credential
 * and the repository resource in one database transaction. It then commits, starts a local sync if
 * one was requested, and redirects. Type and ApplicationId are read from the query string that
 * BuildUrl produces.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Extensibility.Git;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.Git;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git
{
    /// <summary>
    /// The page opens as a modal and needs the credential-management task, the same task used below
    /// to filter the environment list.
    /// </summary>
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
    [CanonicalUrl("/connections/git/new-generic-repository")]
    [PageTitle("Connect to Generic Git Repository")]
    internal sealed class CreateGenericGitRepositoryPage : BuildMasterSimplePage, ISecuredByApplication
    {
        [QualifiedTypeQueryStringArgument]
        public Type Type { get; set; }

        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Each value is stored under its property's name, so the query-string attributes on Type
        /// and ApplicationId bind it back when the page loads.
        /// </summary>
        public static string BuildUrl(Type secureResourceType, ApplicationId applicationId) => BuildUrlBase<CreateGenericGitRepositoryPage>(Arg(nameof(Type), secureResourceType), Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            // Draft status sets the save button's text and where the user is sent after saving.
            bool isDraft = ApplicationCache.GetApplication(this.ApplicationId).IsDraft;
            AhTextInput txtRemoteUrl = new()
            {
                Placeholder = "e.g. https://git.mycompany.corp/Repos/MyApp.git",
            };
            AhTextInput txtRepositoryName = new()
            {
                Placeholder = "e.g. MyApp",
            };

            // Lists global credentials (no application id) and credentials of this application,
            // keeping only those whose stored XML is exactly UsernamePasswordCredentials, sorted
            // by name and valued by qualified name. The extra "new..." value is the marker that
            // later code checks to choose inline entry of a username and password.
            var ddlGenericGitCredentials = new Privobex.Web.Controls.SimpleHtml.Select(
                DB.Credentials_GetCredentials()
                    .Where(r => r.Application_Id is null || r.Application_Id == this.ApplicationId.Id)
                    .Where(r => Persistence.IsExactType<UsernamePasswordCredentials>(r.Configuration_Xml))
                    .OrderBy(r => r.Credential_Name)
                    .Select(r => new Privobex.Web.Controls.SimpleHtml.Option(r.QualifiedName, r.QualifiedName)),
                new Privobex.Web.Controls.SimpleHtml.Option("Create new...", "new...")
            );
            AhTextInput txtUsername = new();
            AhPasswordInput txtPassword = new()
            {
                Placeholder = ""
            };


            // The empty-valued first option stands for no environment restriction. Only
            // environments where the current user may manage credentials for this application are
            // added after it.
            var ddlEnvironment = new Privobex.Web.Controls.SimpleHtml.Select(new Option("(allow in all environments)", string.Empty));
            ddlEnvironment.Items.AddRange(
                DB.Environments_GetEnvironments()
                    .Where(e => UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId, environmentId: e.Environment_Id))
                    .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
            );

            AhCheckboxInput chkAllowFunctionAccess = new()
            {
                LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
            };

            AhCheckboxInput chkShared = new("Shared credentials (create as global)")
            {
                Checked = true
            };

            // The name is optional: when it is blank, validation and save both use "Git-" plus the
            // username, so the username "builder" gives "Git-builder".
            AhTextInput txtCredentialName = new()
            {
                Placeholder = "Git-«Username»",
                ServerValidate = CommonNameValidator.Credential
            };

            AhCheckboxInput chkClone = new("Create local repository (recommended)")
            {
                Checked = true
            };

            // Checks the name clash only when a new credential is being created; an existing
            // selection passes at once.
            txtUsername.ServerValidate = _ =>
            {
                if (ddlGenericGitCredentials.SelectedValue != "new...")
                    return true;

                string credName = AH.CoalesceString(txtCredentialName.Value, "Git-" + txtUsername.Value);

                // The match ignores case. For a shared credential only global rows count, because
                // the first clause needs no application id and the second is true. For an unshared
                // one, the first clause is true and only rows of this application count.
                bool alreadyUsed = DB.Credentials_GetCredentials()
                    .Any(c => c.Credential_Name.Equals(credName, StringComparison.OrdinalIgnoreCase) &&
                        (!chkShared.Checked || !c.Application_Id.HasValue) &&
                        (chkShared.Checked || c.Application_Id == this.ApplicationId));

                return alreadyUsed
                    ? new ValidationResults(false, $"There is a credential named \"{credName}\" already. Set a different name on the Advanced tab.")
                    : true;
            };

            // HandleCredentials is held as a LibGit2Sharp delegate so the URL check authenticates
            // exactly as the selected credential option would.
            LibGit2Sharp.Handlers.CredentialsHandler credentialsHandler = HandleCredentials;

            txtRemoteUrl.ServerValidate = _ =>
            {
                try
                {
                    // Any failure to connect or authenticate surfaces as a validation message with
                    // the exception text; the listed references are not used.
                    LibGit2Sharp.Repository.ListRemoteReferences(txtRemoteUrl.Value, credentialsHandler).FirstOrDefault();
                    return true;
                }
                catch (Exception ex)
                {
                    return new ValidationResults(false, "Error connecting to repository: " + ex.Message);
                }
            };

            // For "new...", the typed username and password are used directly. Otherwise the
            // selected stored credential is loaded and its username and secure password are handed
            // to LibGit2Sharp.
            LibGit2Sharp.Credentials HandleCredentials(string url, string? usernameFromUrl, LibGit2Sharp.SupportedCredentialTypes types)
            {
                if (ddlGenericGitCredentials.SelectedValue == "new...")
                {
                    return
                        new LibGit2Sharp.UsernamePasswordCredentials
                        {
                            Username = txtUsername.Value,
                            Password = txtPassword.PasswordValue
                        };
                }
                else
                {
                    // A "global::" prefix marks a global credential. The first 8 characters are
                    // removed and the name is looked up without an application, so
                    // "global::Git-builder" becomes "Git-builder". Any other value is looked up
                    // within this application.
                    var dbCredential = ddlGenericGitCredentials.SelectedValue.StartsWith("global::")
                        ? DB.Credentials_GetCredentialByName(ddlGenericGitCredentials.SelectedValue[8..], null, null)
                        : DB.Credentials_GetCredentialByName(ddlGenericGitCredentials.SelectedValue, this.ApplicationId.Id, null);

                    // The stored password is a secure string, which is why the secure LibGit2Sharp
                    // credential type is returned here.
                    var upwCred = Persistence.DeserializeFromPersistedObjectXml<UsernamePasswordCredentials>(dbCredential.Configuration_Xml, true);
                    return new LibGit2Sharp.SecureUsernamePasswordCredentials
                    {
                        Username = upwCred.UserName,
                        Password = upwCred.Password
                    };
                }
            }

            var btnSave = new PostBackButtonLink(isDraft ? "Set Application Name »" : "Save Repository", async () =>
            {
                // The credential and the repository resource are written inside one transaction,
                // so neither is committed without the other.
                using (var context = new DB.Context())
                {
                    context.BeginTransaction();
                    if (ddlGenericGitCredentials.SelectedValue == "new...")
                    {
                        UsernamePasswordCredentials upwCred = new()
                        {
                            UserName = txtUsername.Value,
                            Password = txtPassword.PasswordValue.CreateSecureString(),
                        };

                        // Shared credentials are stored with no application id, which makes them
                        // global. The name uses the same fallback as the clash check.
                        await context.Credentials_CreateOrUpdateCredentialAsync(
                            credentialName: AH.CoalesceString(txtCredentialName.Value, "Git-" + txtUsername.Value),
                            environment_Id: AH.ParseInt(ddlEnvironment.SelectedValue),
                            application_Id: chkShared.Checked ? null : this.ApplicationId,
                            comments: null,
                            configuration_Xml: Persistence.SerializeToPersistedObjectXml(upwCred),
                            allowFunctionAccess: chkAllowFunctionAccess.Checked
                        );
                    }

                    // The credential reference takes the form the handler above resolves:
                    // "global::" plus the name for a new shared credential, the bare name for a
                    // new unshared one, or the qualified name that was selected.
                    int secureResourceId = (await context.SecureResources_CreateOrUpdateSecureResourceAsync(
                        secureResourceName: txtRepositoryName.Value,
                        description: null,
                        applicationId: this.ApplicationId.Id,
                        secureResourceType_Code: "R",
                        configuration_Xml: Persistence.SerializeToPersistedObjectXml(new GenericGitRepository
                        {
                            RepositoryUrl = txtRemoteUrl.Value,
                            SyncLocal = chkClone.Checked,
                        }),
                        credentialName: (ddlGenericGitCredentials.SelectedValue == "new...")
                            ? (chkShared.Checked ? "global::" : "") + AH.CoalesceString(txtCredentialName.Value, "Git-" + txtUsername.Value)
                            : ddlGenericGitCredentials.SelectedValue)).Value;

                    // The sync and the redirects below use the new resource id, and they run only
                    // after this commit.
                    await context.CommitTransactionAsync();

                    // Syncing starts only when the local-repository option is checked.
                    if (chkClone.Checked)
                    {
                        var gitConnection = GitConnection.FromSecureResourceId(secureResourceId);
                        await gitConnection.BeginSyncAsync();
                    }

                    // A draft application goes on to the naming page along with the new repository
                    // id. Any other application goes to the clone status page.
                    if (isDraft)
                        Context.Response.Redirect(NameNewApplicationPage.BuildUrl(this.ApplicationId, secureResourceId));
                    else
                        Context.Response.Redirect(CloneGitRepositoryStatusPage.BuildUrl(secureResourceId));
                }
            });

            // Fields marked with the Advanced category are grouped apart from the main fields. The
            // username and password box appears only when "new..." is chosen.
            AhControls.Add(this.MainContent,
                new CuteInfoBox("Enter Git Repository Details", "When connecting to a Generic Git Repository, you'll need to enter the repository's http-based URL and name that you'll use within BuildMaster to reference the repository.", "run-git.svg"),
                new SlimFormField("Remote URL:", txtRemoteUrl),
                new SlimFormField("Repository name:", txtRepositoryName),
                new SlimFormField("Credentials:", ddlGenericGitCredentials),
                new Hideable(new Div(
                    new SlimFormField("Username:", txtUsername),
                    new SlimFormField("Password:", txtPassword)
                ))
                {
                    // Shows the inline username and password fields only while the dropdown holds
                    // the "new..." value.
                    Hideable.ShowIf(ddlGenericGitCredentials, "new...")
                },
                new SlimFormField("Credential name:", txtCredentialName) { Category = "Advanced" },
                new SlimFormField("Restrict to environment:", ddlEnvironment) { Category = "Advanced" },
                new SlimFormField("Options:",
                    new Div(chkShared),
                    new Div(chkAllowFunctionAccess),
                    new Div(chkClone),
                    new Hideable(new Div(
                        new InfoBox("Without a local repository, you will not be able to browse branches, source code, or commits within BuildMaster. Only select this option if your repository is really large and you wish to save disk space.")
                        {
                            BoxType = InfoBoxType.Warning
                        })
                        )
                    {
                        // The warning about losing browsing of branches, code and commits appears
                        // only while the local-repository box is unchecked.
                        Hideable.HideIfChecked(chkClone)
                    }
                )
                { Category = "Advanced" },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
