/*
 * Edits a push agent reached over TCP. Its fields are host, port, an encryption choice and an AES
 * key field shown only when AES is picked. The key's validator does work only when AES is
 * selected. The factory fills blanks with the server name and port 46336. For new servers it also
 * puts an install notice at the top and changes the title.
 */
using System;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[CanonicalUrl("/servers/edit/privobex-push")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class EditPrivobexPushAgentPage : EditAgentPageBase<TcpAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPushAgentPage>(Arg("ServerId", serverId));
    public static string BuildUrl(bool redirectToServerPage) => HttpArgumentProvider.BuildUrl<EditPrivobexPushAgentPage>(Arg("RedirectToServerPage", redirectToServerPage));

    protected override void CreateEditAgentControls(TcpAgent agent, Data.Tables.Servers server, out Func<TcpAgent> createagent)
    {
        var txtHostName = new AhTextInput
        {
            Placeholder = "use server name",
            Value = agent?.HostName,
        };
        // The placeholder shows the port the factory uses when the parser yields no number.
        var txtPortNumber = new AhTextInput
        {
            Placeholder = "46336",
            Type = ValidationType.Number,
            Value = agent != null ? agent.Port.ToString() : null,
        };

        // AES is flagged when the stored agent has a key, SSL when it requires SSL; one dropdown
        // means SSL and AES can never both be stored.
        var ddlEncryption = new Select2(
            new Option("None", "enc-none"),
            new Option("AES", "enc-aes", agent?.EncryptionKey != null),
            new Option("SSL", "enc-ssl", agent?.SslRequired ?? false)
        );

        var txtEncryptionKey = new AhTextInput
        {
            Value = agent?.EncryptionKey != null ? AgentEndpoint.FormatEncryptionKey(agent.EncryptionKey) : string.Empty,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v =>
            {
                // Under None or SSL, any key text passes because the factory ignores it.
                if (ddlEncryption.SelectedValue != "enc-aes")
                    return true;

                if (string.IsNullOrEmpty(v))
                    return new ValidationResults(false, "Required");

                // Parsing here means the factory's second parse on Save already has a key known to
                // be valid.
                try
                {
                    AgentEndpoint.ParseEncryptionKey(v);
                }
                catch (Exception ex)
                {
                    return new ValidationResults(false, "Could not parse encryption key. The key must be exactly 32 or 64 hexidecimal characters. Error was: " + ex.Message);
                }

                return new ValidationResults(true);
            }
        };

        // The host falls back to the trimmed server name, so a blank host with name "build01"
        // stores "build01".
        createagent = () => new TcpAgent
        {
            HostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()),
            Port = AH.ParseInt(txtPortNumber.Value) ?? 46336,
            SslRequired = ddlEncryption.SelectedValue == "enc-ssl",
            EncryptionKey = ddlEncryption.SelectedValue == "enc-aes" ? AgentEndpoint.ParseEncryptionKey(txtEncryptionKey.Value) : null
        };

        // Only for new servers: the notice is inserted at index 0 to appear above the base fields,
        // and the title replaces the base "Add Server".
        if (!this.ServerId.HasValue)
        {
            this.MainContent.Insert(0, InfoBox.Info(new P("To connect with the Privobex Agent, you'll need to download and install the Privobex Agent on that server, then fill out the fields on this page. This installation process is really easy, and we have a ",
                                         new A("https://docs.vendor.example/docs/agent-installation-guide", "step-by-step installation guide") { Target = "_blank" },
                                         " as well as silent and manual installation options."),
                                         new ActionButtonContainer(
                                             new ButtonLink("http://cdn.vendor.example/downloads/agent/AgentSetup.exe", "Download Privobex Agent") { Target = "_blank" }
                                         )
                                     )
            );
            this.Title = "Add Server (Connect via Privobex Agent)";
        }

        // The key field is hidden unless "enc-aes" is selected.
        this.MainContent.Add(
            new SlimFormField("IP/host name:", txtHostName),
            new SlimFormField("Port:", txtPortNumber),
            new SlimFormField("Encryption:", new Div(ddlEncryption)),
            new Hideable(
                new SlimFormField("Encryption key:", txtEncryptionKey)
            ).Add(Hideable.ShowIf(ddlEncryption, "enc-aes"))
        );
    }
}
