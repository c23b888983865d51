// Stands in for the extension's mail event listener: on each of its events it mails its addresses through the SMTP server of the
// program's SMTP settings (Administration > SMTP), with the program's own SMTP client.
using System.ComponentModel;
using System.Net.Mail;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.Documentation;
using Privobex.Serialization;

namespace ExtensionStandIn.PrivobexCore.EventListeners;

[DisplayName("Send Email")]
[Description("Sends an email to a list of addresses when a deployment starts or ends.")]
[EventListenerProperties(RequiresManageAllPrivileges = false)]
public sealed class EmailEventListener : EmailEventListenerBase
{
    [Persistent]
    [DisplayName("Events")]
    [Description("One event code a line: DeploymentStarted, DeploymentEnded.")]
    public string[] EventCodes { get; set; } = ["DeploymentEnded"];

    [Persistent]
    [Description("Variables such as $ApplicationName, $ReleaseNumber and $PipelineStageName are replaced.")]
    public string Subject { get; set; }

    [Persistent]
    [Description("The text of the mail; the event's details follow it.")]
    public string[] Body { get; set; }

    public override IEnumerable<string> GetEventTypes() => this.EventCodes ?? [];

    public override Task EventOccurredAsync(BuildMasterEvent e)
    {
        using var client = new BuildMasterSmtpClient(BuildMasterConfig.Smtp.Host, BuildMasterConfig.Smtp.Port, BuildMasterConfig.Smtp.UserName, BuildMasterConfig.Smtp.Password, BuildMasterConfig.Smtp.SslEnabled);
        using var message = new MailMessage
        {
            From = new MailAddress(BuildMasterConfig.Smtp.FromAddress),
            Subject = string.IsNullOrWhiteSpace(this.Subject) ? $"BuildMaster: {e.EventCode}" : this.Subject,
            Body = string.Join("\n", (this.Body ?? []).Append("").Concat(e.Details.OrderBy(d => d.Key).Select(d => $"{d.Key}: {d.Value}")))
        };
        foreach (var address in this.EmailAddresses ?? [])
            message.To.Add(address);

        client.Send(message);
        return Task.CompletedTask;
    }

    public override RichDescription GetCustomDescription() => new("Email ", new Hilite(string.Join(", ", this.EmailAddresses ?? [])), " on ", new Hilite(string.Join(", ", this.GetEventTypes())));
}
