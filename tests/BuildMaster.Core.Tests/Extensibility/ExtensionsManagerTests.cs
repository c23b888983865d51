/*
 * Copies this test assembly into a temporary folder, either as a dll or inside a zipped package,
 * and points ExtensionsManager at the folder. Each test waits for loading to finish before asking
 * for operations, Git services, components and script languages. The loaded copy is a separate
 * assembly, so its types share full names with the types declared below but are not the same Type
 * objects, and several checks rely on that. The public types at the end are what the loaded copy
 * provides: two operations sharing one alias in different namespaces, one operation only in
 * TestOps, a language for .tst files and a Git service. Dispose removes the folder after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.Operations;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>Operations are found by OtterScript name in the extension assemblies of the configured folder.</summary>
public sealed class ExtensionsManagerTests : IDisposable
{
    /// <summary>
    /// A new folder name for each test instance, so tests never see each other's copies.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bmext-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task OperationsResolveByNamespaceAndAlias()
    {
        // This test assembly, copied under another file name, stands as an extension.
        Directory.CreateDirectory(this.folder);
        File.Copy(typeof(ExtensionsManagerTests).Assembly.Location, Path.Combine(this.folder, "SampleExtension.dll"));
        // Every test here sets the configuration and then awaits initialization before making any
        // lookup.
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, null, null);
        await ExtensionsManager.WaitForInitializationAsync();

        // Namespace and alias are matched regardless of case: testops and say-hello find TestOps
        // and Say-Hello.
        var hello = ExtensionsManager.TryGetOperation("testops", "say-hello");
        Assert.Equal(typeof(SayHello).FullName, hello?.FullName);
        // The type found comes from the copy in the folder, not from the assembly that is running.
        Assert.NotSame(typeof(SayHello), hello);
        Assert.Equal(typeof(OtherSayHello).FullName, ExtensionsManager.TryGetOperation("OtherOps", "Say-Hello")?.FullName);
        // Unqualified, the alias both use goes to the namespace that prefers unqualified names.
        Assert.Equal(typeof(OtherSayHello).FullName, ExtensionsManager.TryGetOperation(null, "Say-Hello")?.FullName);
        // Only one namespace has Wave, and it needs no preference.
        Assert.Equal(typeof(Wave).FullName, ExtensionsManager.TryGetOperation(null, "Wave")?.FullName);
        // An alias that no type declares, or a namespace that no type uses, gives null.
        Assert.Null(ExtensionsManager.TryGetOperation("TestOps", "Wave2"));
        Assert.Null(ExtensionsManager.TryGetOperation("Nowhere", "Say-Hello"));

        // Services are made once per load, from the extension's types.
        var git = Assert.Single(ExtensionsManager.GetGitServices(), s => s.ServiceName == "Test Git");
        Assert.Same(git, Assert.Single(ExtensionsManager.GetGitServices(), s => s.ServiceName == "Test Git"));
        Assert.NotEqual(typeof(TestGitService), git.GetType());
    }

    [Fact]
    public async Task ExtensionsComponentsAndScriptLanguagesComeFromTheLoadedFiles()
    {
        Directory.CreateDirectory(this.folder);
        File.Copy(typeof(ExtensionsManagerTests).Assembly.Location, Path.Combine(this.folder, "SampleExtension.dll"));
        // Puts a second .dll in the folder whose content is plain text.
        File.WriteAllText(Path.Combine(this.folder, "Broken.dll"), "not an assembly");
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, null, null);
        await ExtensionsManager.WaitForInitializationAsync();

        // The copy loads as an extension; a file that is no assembly is not one.
        var extension = Assert.Single(ExtensionsManager.GetExtensions());
        Assert.True(extension.LoadResult.Loaded);
        Assert.Equal(Path.Combine(this.folder, "SampleExtension.dll"), extension.Path);

        // Installed lists only the extensions' components, not the core's OtterScript.
        var installed = Assert.Single(ExtensionsManager.GetComponentsByBaseClass<ScriptLanguage>(ExtensionComponentFilterOptions.Installed));
        Assert.Equal("Test Language", installed.Name);
        Assert.Contains(ExtensionsManager.GetComponentsByBaseClass<ScriptLanguage>(), c => c.ComponentType.Name == "OtterScriptLanguage");
        // The stored name reads back as the extension's type, not the program's own copy.
        var type = PrivobexExtensionsManager.GetPossiblyExtensibleType(installed.ComponentTypeNameAndAssembly);
        Assert.Same(installed.ComponentType, type);
        Assert.NotSame(typeof(TestScriptLanguage), type);

        // The language is picked by file extension. A .otter name goes to the core's own language,
        // and an empty script in it loads with no LoadError.
        var otter = Scripting.GetScriptInfo(new TestItem("build.otter", ""));
        Assert.Equal("OtterScript", otter.Language.LanguageName);
        Assert.Null(otter.LoadError);
        // The capital .TST still maps to the .tst language. Its header parser gives the summary
        // Deploys it and the parameters Target and Port.
        var script = Scripting.GetScriptInfo(new TestItem("deploy.TST", "# Deploys it\nparam Target\nparam Port"));
        Assert.Equal("Deploys it", script.Summary);
        Assert.Equal(["Target", "Port"], script.Parameters.Select(p => p.Name));
        // An extension that no language claims gives a script info with LoadError set, instead of
        // a throw.
        Assert.NotNull(Scripting.GetScriptInfo(new TestItem("notes.xyz", "")).LoadError);
    }

    [Fact]
    public async Task AnExtensionPackageFromTheFeedLoadsFromWhereItIsUnpackedInTheCachePath()
    {
        // the package as the feed client saves it: upack.json and the extension under package/
        Directory.CreateDirectory(this.folder);
        // The package sits in the extension folder, while the cache path below sits next to that
        // folder rather than inside it.
        var package = Path.Combine(this.folder, "SampleExtension.upack");
        using (var zip = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                writer.Write("{\"name\":\"SampleExtension\",\"version\":\"1.0.0\"}");
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, typeof(ExtensionsManagerTests).Assembly.Location, "package/SampleExtension.dll");
        }
        // With a cache path set, the package is unpacked under the cache and loaded from there,
        // while the extension's Path still names the package file.
        var cache = Path.Combine(this.folder, "..", Path.GetFileName(this.folder) + "-cache");
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, cache, null);
        await ExtensionsManager.WaitForInitializationAsync();

        var extension = Assert.Single(ExtensionsManager.GetExtensions());
        Assert.Equal((package, true), (extension.Path, extension.LoadResult.Loaded));
        Assert.Equal(typeof(SayHello).FullName, ExtensionsManager.TryGetOperation("TestOps", "say-hello")?.FullName);
        // Exactly one unpacked dll is found anywhere in the cache tree.
        Assert.Single(Directory.GetFiles(cache, "SampleExtension.dll", SearchOption.AllDirectories));
        // The cache lies outside this.folder, so Dispose would not remove it.
        Directory.Delete(cache, true);
    }

    [Fact]
    public void AgentAnnouncesEachServiceRequest()
    {
        using var agent = new TestAgent();
        var requested = new List<Type>();
        // ServiceRequested fires on every lookup, whether TryGetService returns null or GetService
        // throws, so the same type is recorded twice.
        agent.ServiceRequested += (_, e) => requested.Add(e.ServiceType);
        Assert.Null(agent.TryGetService<IDisposable>());
        Assert.Throws<NotSupportedException>(() => agent.GetService<IDisposable>());
        Assert.Equal([typeof(IDisposable), typeof(IDisposable)], requested);
    }

    private sealed class TestAgent : Agent
    {
        /// <summary>
        /// Knows no services, so every lookup returns null.
        /// </summary>
        protected override object GetAgentServiceInternal(Type service) => null;
    }

    /// <summary>
    /// A script item whose name and text are passed in. The text is served from memory through
    /// OpenRead.
    /// </summary>
    private sealed class TestItem(string name, string text) : RaftItem2
    {
        public override RaftItemType ItemType => RaftItemType.Script;
        public override string ItemName => name;
        public override string ItemVersion => null;
        public override DateTimeOffset LastWriteTime => DateTimeOffset.UnixEpoch;
        public override string ModifiedByUser => null;
        public override Stream OpenRead() => new MemoryStream(Encoding.UTF8.GetBytes(text));
    }

    public void Dispose()
    {
        // Only IO and access errors are swallowed, so a folder that cannot be removed does not
        // fail the test. Any other exception still propagates.
        try { Directory.Delete(this.folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The DisplayName is the Name that the Installed component listing reports for this language.
/// </summary>
[System.ComponentModel.DisplayName("Test Language")]
public sealed class TestScriptLanguage : ScriptLanguage
{
    // A header of "# summary" and "param Name" lines.
    public override ScriptLanguageInfo LanguageInfo { get; } = new("Test", ".tst", "test", typeof(SayHello), null, text =>
    {
        // Splits on newline only. The summary is the first line starting with #, with leading #
        // and spaces trimmed. Each line starting with "param " gives its name from index 6 on, so
        // "param Target" gives Target.
        var lines = text.Split('\n');
        return new ScriptHeader(lines.FirstOrDefault(l => l.StartsWith('#'))?.TrimStart('#', ' '), lines.Where(l => l.StartsWith("param ")).Select(l => new ScriptParameterInfo(l[6..])));
    });
}

/// <summary>
/// Reachable only as TestOps::Say-Hello, because an unqualified Say-Hello resolves to
/// OtherSayHello.
/// </summary>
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

/// <summary>
/// Picked out among GetGitServices by its ServiceName. Its listing members throw and are never
/// called here.
/// </summary>
public sealed class TestGitService : GitService
{
    public override string ServiceName => "Test Git";
    public override Type CredentialType => null;
    public override Type RepositoryType => null;
    public override IAsyncEnumerable<string> GetNamespacesAsync(GitServiceCredentials credentials, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public override IAsyncEnumerable<string> GetRepositoryNamesAsync(GitServiceCredentials credentials, string serviceNamespace, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}
