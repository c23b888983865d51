// Stands in for the extension's dynamic lists of template variables: the branches of the application's Git repositories, read from
// each repository as the program's own Git pages read them.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.VariableTemplates;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.VariableTemplates;

namespace ExtensionStandIn.PrivobexCore.DynamicLists;

[DisplayName("Git Branches")]
[Description("The branches of the application's Git repositories.")]
[Category("Git")]
public sealed class GitBranchListVariableType : BuildMasterDynamicListVariableType
{
    public override RichDescription GetDescription() => new("Git branches");

    public override async IAsyncEnumerable<string> EnumerateListValuesAsync(VariableTemplateContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var repository in (await DB.SecureResources_GetSecureResourcesAsync(context.ApplicationId).ConfigureAwait(false)).Select(r => r.Resource).OfType<GitRepository>())
        {
            await foreach (var branch in repository.GetRemoteBranchesAsync(new CredentialResolutionContext(context.ApplicationId), cancellationToken).ConfigureAwait(false))
            {
                if (seen.Add(branch.Name))
                    yield return branch.Name;
            }
        }
    }
}
