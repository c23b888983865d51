// Stands in for the PrivobexCore extension's Git::Checkout-Code: the build's commit of its Git repository (the repository, branch
// and commit that the build was created from), fetched with LibGit2Sharp on the BuildMaster server and its files written to the
// working directory of the server in context through its agent.
using System.ComponentModel;
using LibGit2Sharp;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.IO;
using GitRepositoryResource = Privobex.Extensibility.Git.GitRepository;

namespace Privobex.Extensions.Operations;

[ScriptAlias("Checkout-Code")]
[ScriptNamespace("Git")]
[DisplayName("Check Out Code from Git")]
[Description("Checks out the build's commit of its Git repository into the working directory.")]
public sealed class GitCheckoutCodeOperation : Operation, IExecutingOperation
{
    [Description("Also writes a .git directory that names the commit checked out (its HEAD).")]
    public bool WriteMinimalGitData { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var bmContext = (IBuildMasterContext)context;
        var build = DB.Builds_GetBuildById(bmContext.BuildId ?? throw new ExecutionFailureException("Git::Checkout-Code runs only in the context of a build."));
        if (string.IsNullOrEmpty(build?.GitRepository_Name))
            throw new ExecutionFailureException("The build was not created from a Git repository.");

        var resourceContext = new ResourceResolutionContext(bmContext.ApplicationId, bmContext.EnvironmentId);
        if (SecureResource.TryCreate(SecureResourceType.Any, build.GitRepository_Name, resourceContext) is not GitRepositoryResource resource)
            throw new ExecutionFailureException($"There is no Git repository {build.GitRepository_Name}.");
        var info = await resource.GetRepositoryInfoAsync(resourceContext, bmContext.CancellationToken).ConfigureAwait(false);
        var url = info.RepositoryUrl;
        var (userName, password) = resource.GetCredentials(resourceContext) switch
        {
            Privobex.Extensibility.Git.GitServiceCredentials g => (g.UserName, AH.Unprotect(g.Password)),
            Privobex.Extensions.Credentials.UsernamePasswordCredentials u => (u.UserName, AH.Unprotect(u.Password)),
            _ => (null, null)
        };

        var clone = Path.Combine(AH.CoalesceString(BuildMasterConfig.System.ServiceTempPath, Path.GetTempPath()), "GitCheckout", Guid.NewGuid().ToString("N"));
        try
        {
            this.LogInformation($"Fetching {url}...");
            string commitId;
            using (var repository = new Repository(Repository.Init(clone)))
            {
                var fetchOptions = new FetchOptions();
                if (!string.IsNullOrEmpty(userName))
                    fetchOptions.CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials { Username = userName, Password = password };
                repository.Network.Remotes.Add("origin", url);
                try
                {
                    Commands.Fetch(repository, "origin", ["+refs/heads/*:refs/remotes/origin/*"], fetchOptions, null);
                }
                catch (LibGit2SharpException ex)
                {
                    throw new ExecutionFailureException($"{url} could not be fetched: {ex.Message}");
                }

                var commit = build.GitCommit_Hash is { Length: > 0 } hash
                    ? repository.Lookup<Commit>(Convert.ToHexStringLower(hash))
                    : repository.Branches["origin/" + AH.CoalesceString(build.GitBranch_Name, info.DefaultBranch, "main")]?.Tip;
                if (commit == null)
                    throw new ExecutionFailureException($"The repository has no commit {(build.GitCommit_Hash is { Length: > 0 } ? Convert.ToHexString(build.GitCommit_Hash) : "at branch " + build.GitBranch_Name)}.");

                Commands.Checkout(repository, commit, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
                commitId = commit.Sha;
            }

            var fileOps = BuildToolRunner.GetFileOperations(context);
            var target = context.WorkingDirectory;
            this.LogInformation($"Writing commit {commitId[..7]}{(string.IsNullOrEmpty(build.GitBranch_Name) ? string.Empty : " of " + build.GitBranch_Name)} to {target}...");
            int count = 0;
            foreach (var file in Directory.EnumerateFiles(clone, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(clone, file);
                if (relativePath == ".git" || relativePath.StartsWith(".git" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    continue;

                var path = PathEx.Combine(fileOps.DirectorySeparator, target, relativePath.Replace(Path.DirectorySeparatorChar, fileOps.DirectorySeparator));
                await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(path)).ConfigureAwait(false);
                await using (var contents = File.OpenRead(file))
                    await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);
                count++;
            }

            if (this.WriteMinimalGitData)
                await BuildToolRunner.WriteTextAsync(fileOps, PathEx.Combine(fileOps.DirectorySeparator, target, ".git" + fileOps.DirectorySeparator + "HEAD"), commitId + "\n").ConfigureAwait(false);

            this.LogInformation($"Checked out {count} file(s).");
        }
        finally
        {
            try
            {
                Directory.Delete(clone, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                this.LogDebug($"The temporary clone {clone} was not deleted: {ex.Message}");
            }
        }
    }

    public ExecutingOperationProgress GetProgress() => null;
}
