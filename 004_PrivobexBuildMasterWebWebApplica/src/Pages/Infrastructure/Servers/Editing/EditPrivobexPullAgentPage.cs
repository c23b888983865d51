/*
 * Edits a pull agent, which the page describes as incoming or outbound. It warns when the agent
 * listener is off; otherwise it explains the generated key on new servers. The secret key is shown
 * read-only as base64, either from the stored agent or freshly generated. The factory decodes it
 * back to bytes and splits the allowed-IP text into lines.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using BuildMasterConfig = Privobex.BuildMaster.BuildMasterConfig;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[CanonicalUrl("/servers/edit/privobex-pull")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 450)]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class EditPrivobexPullAgentPage : EditAgentPageBase<PullTcpAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPullAgentPage>(Arg("ServerId", serverId));
    public static string BuildUrl(bool redirectToServerPage) => HttpArgumentProvider.BuildUrl<EditPrivobexPullAgentPage>(Arg("RedirectToServerPage", redirectToServerPage));

    protected override Task InitializeAsync()
    {
        // The listener warning takes precedence, so the new-key info appears only when the
        // listener is enabled and no server id is given.
        if (!BuildMasterConfig.Agents.ListenerEnabled)
        {
            this.MainContent.Add(
                InfoBox.Warning("The Agent Listener is not enabled, which means this agent, and all other Incoming Privobex agents won't work. You can enable this on the ", new A(AgentListenerDashboard.BuildUrl(), "Agent Listener Dashboard") { Target = "_top" }, ".")
            );
        }
        else if (!this.ServerId.HasValue)
        {
            this.MainContent.Add(
                InfoBox.Info("The secret key below was automatically generated. You can copy/paste into the Privobex Agent Installer when you install and configure the agent to operate in Outbound Communication mode.")
            );
        }

        return base.InitializeAsync();
    }

    protected override void CreateEditAgentControls(PullTcpAgent agent, Data.Tables.Servers server, out Func<PullTcpAgent> createAgent)
    {
        var txtSecretKey = new AhTextInput
        {
            Required = true,
            ReadOnly = true,
            Value = agent?.UniqueId != null ? Convert.ToBase64String(agent.UniqueId) : GenerateKey()
        };

        var txtAllowedIPs = new AhTextArea
        {
            Rows = 5,
            Placeholder = "any",
            Value = string.Join(Environment.NewLine, agent?.AllowedIPAddresses ?? [])
        };

        createAgent = () => new PullTcpAgent
        {
            UniqueId = Convert.FromBase64String(txtSecretKey.Value),
            AllowedIPAddresses = !string.IsNullOrWhiteSpace(txtAllowedIPs.Value) ? Regex.Split(txtAllowedIPs.Value, @"\r?\n") : null
        };

        this.MainContent.Add(
            new SlimFormField("Secret key:", txtSecretKey),
            new SlimFormField("Allowed IP addresses:", txtAllowedIPs)
        );
    }

    /// <summary>
    /// Fills 64 bytes from the cryptographic generator; base64 turns them into 88 characters,
    /// ending in "==".
    /// </summary>
    private static string GenerateKey()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[64];
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }
}
