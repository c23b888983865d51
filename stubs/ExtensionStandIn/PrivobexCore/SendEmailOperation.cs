// Stands in for the Send-Email operation of the PrivobexCore extension, which the Send Email event listener and the
// pipeline's send-email step write (To, Subject, Text): it sends the mail through the SMTP server of the program's SMTP
// settings (stubs/SmtpServerStandIn keeps each mail it takes as a file).
using System.ComponentModel;
using System.Net.Mail;
using Privobex.BuildMaster;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn.PrivobexCore;

[ScriptAlias("Send-Email")]
[DisplayName("Send Email")]
[Description("Sends an email message through the SMTP server of the SMTP settings.")]
public sealed class SendEmailOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The addresses it is sent to (a list, or one text of addresses separated by commas or semicolons).")]
    public IEnumerable<string> To { get; set; }
    public string Subject { get; set; }
    public string Text { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        if (string.IsNullOrWhiteSpace(BuildMasterConfig.Smtp.Host) || string.IsNullOrWhiteSpace(BuildMasterConfig.Smtp.FromAddress))
            throw new ExecutionFailureException("No SMTP server is set up: enter its host and the From address in the SMTP settings (Administration, SMTP Settings).");

        using var message = new MailMessage { Subject = this.Subject ?? string.Empty, Body = this.Text ?? string.Empty };
        try
        {
            message.From = new MailAddress(BuildMasterConfig.Smtp.FromAddress);
            foreach (var address in this.To.SelectMany(t => t.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                message.To.Add(new MailAddress(address));
        }
        catch (FormatException ex)
        {
            throw new ExecutionFailureException("Invalid email address: " + ex.Message);
        }
        if (message.To.Count == 0)
            throw new ExecutionFailureException("The email has no address to be sent to.");

        this.LogInformation($"Sending email to {message.To} through {BuildMasterConfig.Smtp.Host}:{BuildMasterConfig.Smtp.Port}...");
        using var client = new BuildMasterSmtpClient(BuildMasterConfig.Smtp.Host, BuildMasterConfig.Smtp.Port, BuildMasterConfig.Smtp.UserName, BuildMasterConfig.Smtp.Password, BuildMasterConfig.Smtp.SslEnabled);
        try
        {
            await Task.Run(() => client.Send(message)).ConfigureAwait(false);
        }
        catch (SmtpException ex)
        {
            throw new ExecutionFailureException("The email was not sent: " + ex.Message + (ex.InnerException == null ? string.Empty : " " + ex.InnerException.Message));
        }
        this.LogInformation("Email sent.");
    }

    public ExecutingOperationProgress GetProgress() => null;
}
