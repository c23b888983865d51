/*
 * Builds the form for a server reached over SSH: host name, port, temp path and a credential
 * picker. The overridden CreateEditAgentControls fills MainContent and returns a factory that
 * turns the current field values into an SshAgent, filling blank fields with defaults. Credentials
 * are read once from the SDK and feed both the dropdown and the scoped-credential warning.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.ExecutionEngine;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[CanonicalUrl("/servers/edit/ssh")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class EditSshAgentPage : EditAgentPageBase<SshAgent>
{
    public static string BuildUrl(int? serverId)
    {
        return HttpArgumentProvider.BuildUrl<EditSshAgentPage>(Arg("ServerId", serverId));
    }
    public static string BuildUrl(bool redirectToServerPage)
    {
        return HttpArgumentProvider.BuildUrl<EditSshAgentPage>(Arg("RedirectToServerPage", redirectToServerPage));
    }


    protected override void CreateEditAgentControls(SshAgent? agent, Privobex.BuildMaster.Data.Tables.Servers? server, out Func<SshAgent> createagent)
    {
        var txtHostName = new AhTextInput
        {
            Placeholder = "use server name",
            Value = agent?.AgentHostName
        };

        // The placeholder shows 22, the same port createagent falls back to when the field yields
        // no number.
        var txtPortNumber = new AhTextInput
        {
            Type = ValidationType.Integer,
            Placeholder = "22",
            Value = agent?.Port.ToString()
        };

        // Unlike the PowerShell page, this offers both username/password and private key
        // credentials, matched by exact type; a credential is scoped when it has an EnvironmentId.
        var credentialOptions = SDK.GetCredentials()
            .Where(c => c.InstanceType == typeof(UsernamePasswordCredentials) || c.InstanceType == typeof(PrivateKeyCredentials))
            .Select(c => (c, typeName: c.InstanceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? c.InstanceType.Name))
            .Select(a => (a, isScoped: a.c.EnvironmentId != null))
            .OrderBy(a => a.a.typeName)
            .ThenBy(a => a.a.c.Name)
            .Select(a => (a.a.typeName, a.a.c.Name, a.isScoped))
            .ToList();

        // Unlike the PowerShell form, this list has no empty entry; an item is preselected when
        // its name matches the agent's CredentialName.
        var ddlCredentials = new SelectList(
            credentialOptions.Select(c => new SelectListItem(c.Name, c.Name, agent?.CredentialName == c.Name, c.typeName))
        );

        Hideable cannotUseScopedCredentialWarning = new(new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for SSH connections at this time.") { BlockType = InfoBlockType.Warning});
        // With no scoped credentials the warning is hidden; otherwise one ShowIf condition per
        // scoped name ties it to the dropdown selection.
        if (!credentialOptions.Any(c => c.isScoped))
        {
            cannotUseScopedCredentialWarning.Visible = false;
        }
        else
        {
            foreach (var credential in credentialOptions.Where(c => c.isScoped))
            {
                cannotUseScopedCredentialWarning.Add(Hideable.ShowIf(ddlCredentials, credential.Name));
            }
        }

        var txtTempPath = new AhTextInput { Value = agent?.AgentTempPath, Placeholder = "/tmp/buildmaster-agent" };

        createagent = () =>
        {
            // AH.ParseInt yields a nullable int, and ?? substitutes 22 when it is null, so an
            // empty port gives 22 while 2222 stays 2222. The host name falls back to the
            // server-name field, and the temp path falls back to its own placeholder.
            return new SshAgent
            {
                AgentHostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()),
                Port = AH.ParseInt(txtPortNumber.Value.Trim()) ?? 22,
                CredentialName = ddlCredentials.SelectedValue,
                AgentTempPath = AH.CoalesceString(txtTempPath.Value.Trim(), txtTempPath.Placeholder)
            };
        };

        this.MainContent.Add(
            new SlimFormField("Host name:", txtHostName),
            new SlimFormField("Port number:", txtPortNumber),
            new SlimFormField("Temp path:", txtTempPath),
            new SlimFormField("Credentials:",
            [
                new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;"},
                " ",
                new A(SelectSecureCredentialsTypePage.BuildUrlForSshhhhh(returnUrl: BuildUrl(ServerId)), "create..."),
                cannotUseScopedCredentialWarning
            ])
        );
    }
}
