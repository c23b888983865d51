// Stands in for the Git::Create-PullRequest operation of the PrivobexCore extension, which the "create pull request"
// pipeline template writes (Title, Source, Target): it opens the pull request on the application's repository of the
// Git hosting stand-in (the one named by Repository, or the application's only one).
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn.PrivobexCore.GitServices;

[ScriptAlias("Create-PullRequest")]
[ScriptNamespace("Git")]
[DisplayName("Create Pull Request")]
[Description("Opens a pull request on the application's repository of a Git hosting service.")]
public sealed class CreatePullRequestOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The pull request's title.")]
    public string Title { get; set; }
    [Required]
    [Description("The branch whose changes are pulled.")]
    public string Source { get; set; }
    [Required]
    [Description("The branch they are pulled into.")]
    public string Target { get; set; }
    [Description("The application's Git repository connection; the only one when not given.")]
    public string Repository { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var applicationId = ((IBuildMasterContext)context).ApplicationId;
        var repositories = (await DB.SecureResources_GetSecureResourcesAsync(applicationId).ConfigureAwait(false))
            .Where(r => r.Resource is StandInGitRepository && (string.IsNullOrEmpty(this.Repository) || string.Equals(r.SecureResource_Name, this.Repository, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (repositories.Count != 1)
            throw new ExecutionFailureException(repositories.Count == 0 ? "The application has no repository of a Git hosting stand-in" + (string.IsNullOrEmpty(this.Repository) ? "." : $" named {this.Repository}.") : "The application has several Git hosting repositories; name one in Repository.");

        var repository = (StandInGitRepository)repositories[0].Resource;
        this.LogInformation($"Opening pull request \"{this.Title}\" of {this.Source} into {this.Target} on {repositories[0].SecureResource_Name}...");
        try
        {
            var created = await repository.CreatePullRequestAsync(this.Title, this.Source, this.Target, new CredentialResolutionContext(applicationId), context.ExecuterContext?.CancellationToken ?? default).ConfigureAwait(false);
            this.LogInformation($"Pull request #{created.Id} opened.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            throw new ExecutionFailureException(ex.Message);
        }
    }

    public ExecutingOperationProgress GetProgress() => null;
}
