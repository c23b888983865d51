// Stands in for the credentials of an issue tracker that the extension supplied: the URL of the issue tracker
// stand-in (stubs/IssueTrackerStandIn), a user name and a password.
using System.ComponentModel;
using System.Security;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Serialization;

namespace PrivobexCore.IssueTracking;

[DisplayName("Issue Tracker Stand-in")]
[Description("An account on the issue tracker stand-in.")]
public sealed class StandInIssueTrackerCredentials : ServiceCredentials, IIssueTrackerServiceCredentials
{
    [Persistent]
    public string UserName { get; set; }
    [Persistent(Encrypted = true)]
    public SecureString Password { get; set; }

    public override RichDescription GetDescription() => new(new Hilite(this.UserName), " at ", this.ServiceUrl);
    public override RichDescription GetCredentialDescription() => new("user ", new Hilite(this.UserName));

    /// <summary>The tracker lists its namespaces to this user; why it doesn't is logged.</summary>
    public override async ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new StandInTrackerClient(this);
            await client.GetNamespacesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            this.LogError("The issue tracker could not be reached: " + ex.Message);
            return false;
        }
    }
}
