/*
 * Builds the form for a server reached through PowerShell remoting: a WS-Management URL, a temp
 * path and a credential picker. CreateEditAgentControls adds these controls to the page's
 * MainContent and hands back, through its out parameter, a factory that turns the current field
 * values into a PowerShellAgent. The credential list is read once from the SDK, and that same list
 * drives both the dropdown and the warning about environment-scoped credentials.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.ExecutionEngine;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[CanonicalUrl("/servers/edit/powershell")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class EditPowerShellAgentPage : EditAgentPageBase<PowerShellAgent>
{
    /// <summary>
    /// Puts the server id in the query string, so the page edits that server; the "create..."
    /// credential link below also uses this URL as its return address.
    /// </summary>
    public static string BuildUrl(int? serverId)
    {
        return HttpArgumentProvider.BuildUrl<EditPowerShellAgentPage>(Arg("ServerId", serverId));
    }
    /// <summary>
    /// Passes only the RedirectToServerPage flag and no server id, which is how the agent type
    /// picker opens this page.
    /// </summary>
    public static string BuildUrl(bool redirectToServerPage)
    {
        return HttpArgumentProvider.BuildUrl<EditPowerShellAgentPage>(Arg("RedirectToServerPage", redirectToServerPage));
    }

    protected override void CreateEditAgentControls(PowerShellAgent? agent, Privobex.BuildMaster.Data.Tables.Servers? server, out Func<PowerShellAgent> createagent)
    {
        var txtWsManUrl = new AhTextInput
        {
            Placeholder = $"http://{(server?.Server_Name ?? "{server-name}")}:5985/wsman",
            Value = agent?.WSManUrl
        };

        // Exact type equality keeps only UsernamePasswordCredentials, so subclasses are left out.
        // A credential counts as scoped when it has an EnvironmentId, and rows are sorted by
        // display type name, then by credential name.
        List<(string TypeName, string CredentialName, int CredentialId, bool IsScoped)> credentialOptions = [.. SDK.GetCredentials()
            .Where(c => c.InstanceType == typeof(UsernamePasswordCredentials))
            .Select(c => (c, typeName: c.InstanceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? c.InstanceType.Name))
            .Select(a => (a, isScoped: a.c.EnvironmentId != null))
            .OrderBy(a => a.a.typeName)
            .ThenBy(a => a.a.c.Name)
            .Select(a => (a.a.typeName, a.a.c.Name, a.a.c.Id, a.isScoped))
        ];

        // The first item has an empty value and is preselected when the agent has no credential
        // name; createagent then stores that empty selection as null.
        var ddlCredentials = new SelectList(
            new[] { new SelectListItem("Integrated authentication", string.Empty, string.IsNullOrEmpty(agent?.CredentialName)) }
                .Concat(credentialOptions.Select(c => new SelectListItem(c.CredentialName, c.CredentialName, agent?.CredentialName == c.CredentialName, c.TypeName)))
        );

        // The warning is tied to the dropdown and shows only when a scoped credential's name is
        // selected; with no scoped credentials it stays hidden.
        Hideable cannotUseScopedCredentialWarning = new(new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for PowerShell connections at this time.") { BlockType = InfoBlockType.Warning});
        if (!credentialOptions.Any(c => c.IsScoped))
        {
            cannotUseScopedCredentialWarning.Visible = false;
        }
        else
        {
            foreach (var credential in credentialOptions.Where(c => c.IsScoped))
            {
                cannotUseScopedCredentialWarning.Add(Hideable.ShowIf(ddlCredentials, credential.CredentialName));
            }
        }

        var txtTempPath = new AhTextInput { Required = true, Value = agent?.TempPath };
            
        // The lambda reads the controls only when it is invoked, so it sees the values they hold
        // at that moment rather than their values at construction.
        createagent = () => new PowerShellAgent
        {
            ServerName = this.txtServerName.Value.Trim(),
            WSManUrl = AH.NullIf(txtWsManUrl.Value.Trim(), string.Empty),
            TempPath = txtTempPath.Value.Trim(),
            CredentialName = AH.NullIf(ddlCredentials.SelectedValue, string.Empty)
        };

        // A null ServerId means a new server, so remoting setup help is inserted at index 0 to sit
        // above the other content, and the title changes.
        if (ServerId == null)
        {
            this.MainContent.Insert(0, InfoBox.Info(
                new P(
                    "To connect with PowerShell, you'll need to make sure that PSRemoting is enabled on the server. The easiest way to enable is using the ",
                    new A("https://technet.microsoft.com/en-us/library/hh849694.aspx", "Enable-PSRemoting cmdlet") { Target = "_blank" },
                    ". Just open up the Windows PowerShell and type:"
                ),
                new P(new Element("code", "  Enable-PSRemoting"))
            ));
            this.Title = "Add Server (Connect via PowerShell)";
        }

        this.MainContent.Add(
            new SlimFormField("WSMan endpoint URL:", txtWsManUrl)
            {
                HelpText = new LiteralHtml("The custom URL used to connect to the WS-MAN service on the remote host, including protocol, hostname, and port, e.g. \"http://host:5985/wsman\".<br/><br/>If left empty, the server name will be used as the host name.", false)
            },
            new SlimFormField("Temp path:", txtTempPath),
            new SlimFormField("Credentials:",
            [
                new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;"},
                " ",
                new A(EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), returnUrl: BuildUrl(ServerId)), "create..."),
                cannotUseScopedCredentialWarning
            ])
        );
    }
}
