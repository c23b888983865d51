using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.Operations;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>Operations are found by OtterScript name in the extension assemblies of the configured folder.</summary>
public sealed class ExtensionsManagerTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bmext-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task OperationsResolveByNamespaceAndAlias()
    {
        // This test assembly, copied under another file name, stands as an extension.
        Directory.CreateDirectory(this.folder);
        File.Copy(typeof(ExtensionsManagerTests).Assembly.Location, Path.Combine(this.folder, "SampleExtension.dll"));
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, null, null);
        await ExtensionsManager.WaitForInitializationAsync();

        var hello = ExtensionsManager.TryGetOperation("testops", "say-hello");
        Assert.Equal(typeof(SayHello).FullName, hello?.FullName);
        Assert.NotSame(typeof(SayHello), hello);
        Assert.Equal(typeof(OtherSayHello).FullName, ExtensionsManager.TryGetOperation("OtherOps", "Say-Hello")?.FullName);
        // Unqualified, the alias both use goes to the namespace that prefers unqualified names.
        Assert.Equal(typeof(OtherSayHello).FullName, ExtensionsManager.TryGetOperation(null, "Say-Hello")?.FullName);
        // Only one namespace has Wave, and it needs no preference.
        Assert.Equal(typeof(Wave).FullName, ExtensionsManager.TryGetOperation(null, "Wave")?.FullName);
        Assert.Null(ExtensionsManager.TryGetOperation("TestOps", "Wave2"));
        Assert.Null(ExtensionsManager.TryGetOperation("Nowhere", "Say-Hello"));

        // Services are made once per load, from the extension's types.
        var git = Assert.Single(ExtensionsManager.GetGitServices(), s => s.ServiceName == "Test Git");
        Assert.Same(git, Assert.Single(ExtensionsManager.GetGitServices(), s => s.ServiceName == "Test Git"));
        Assert.NotEqual(typeof(TestGitService), git.GetType());
    }

    public void Dispose()
    {
        try { Directory.Delete(this.folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[ScriptAlias("Say-Hello")]
[ScriptNamespace("TestOps")]
public sealed class SayHello : Operation
{
}

[ScriptAlias("Say-Hello")]
[ScriptNamespace("OtherOps", preferUnqualified: true)]
public sealed class OtherSayHello : Operation
{
}

[ScriptAlias("Wave")]
[ScriptNamespace("TestOps")]
public sealed class Wave : Operation
{
}

public sealed class TestGitService : GitService
{
    public override string ServiceName => "Test Git";
    public override Type CredentialType => null;
    public override Type RepositoryType => null;
    public override IAsyncEnumerable<string> GetNamespacesAsync(GitServiceCredentials credentials, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public override IAsyncEnumerable<string> GetRepositoryNamesAsync(GitServiceCredentials credentials, string serviceNamespace, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}
