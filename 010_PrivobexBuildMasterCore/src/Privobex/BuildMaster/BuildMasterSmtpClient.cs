using System;
using System.Net;
using System.Net.Mail;

namespace Privobex.BuildMaster;

/// <summary>
/// Sends mail through an SMTP server, logging in with the user name and password when a user name is given.
/// </summary>
public sealed class BuildMasterSmtpClient : IDisposable
{
    private readonly SmtpClient client;

    public BuildMasterSmtpClient(string host, int port, string userName, string password, bool enableSsl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        this.client = new SmtpClient(host, port)
        {
            EnableSsl = enableSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Credentials = string.IsNullOrEmpty(userName) ? null : new NetworkCredential(userName, password)
        };
    }

    public void Send(MailMessage message) => this.client.Send(message);

    public void Dispose() => this.client.Dispose();
}
