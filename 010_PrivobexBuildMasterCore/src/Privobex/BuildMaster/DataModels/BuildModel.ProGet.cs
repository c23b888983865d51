using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Builds;
using Privobex.Extensions.Credentials;
using Privobex.ProGet;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>
    /// The build's packages and dependencies as the ProGet server of the global connection recorded them (the build's
    /// PGProject and PGVersion, written by the ProGet::Scan operation).
    /// </summary>
    partial class BuildModel
    {
        private ProGetBuild proGetBuild;

        public BuildConfiguration Configuration => this.Build?.BuildConfiguration;

        /// <summary>Whether there is a ProGet connection to ask.</summary>
        public Task<bool> CanUseProGetScaApiAsync() => Task.FromResult(ProGetServiceCredentials.TryCreateDefault() != null);

        /// <summary>The build on the ProGet server; null when it has none, or the build was not scanned.</summary>
        public async Task<ProGetBuild> GetProGetBuildAsync(CancellationToken cancellationToken = default)
        {
            if (this.proGetBuild == null && GetClient() is { } client && this.Configuration is { PGProject: { } project, PGVersion: { } version })
                this.proGetBuild = await client.GetBuildAsync(project, version, cancellationToken).ConfigureAwait(false);
            return this.proGetBuild;
        }

        public async IAsyncEnumerable<ProGetBuildPackage> GetProGetReleasePackagesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var package in (await this.GetProGetBuildAsync(cancellationToken).ConfigureAwait(false))?.Packages ?? [])
                yield return package;
        }

        public async IAsyncEnumerable<ProGetBuildIssue> GetProGetBuildIssuesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (GetClient() is not { } client || this.Configuration is not { PGProject: { } project, PGVersion: { } version })
                yield break;

            await foreach (var issue in client.ListBuildIssuesAsync(project, version, cancellationToken).ConfigureAwait(false))
                yield return issue;
        }

        /// <summary>The ProGet server's page of the package; "#" when there is no connection.</summary>
        public string GetBuildPackageViewUrl(ProGetBuildPackage package) => GetClient()?.GetPackageViewUrl(package.PUrl) ?? "#";

        private static ProGetApiClient GetClient() => ProGetServiceCredentials.TryCreateDefault()?.GetClient();
    }
}
