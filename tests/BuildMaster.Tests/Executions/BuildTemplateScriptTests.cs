/*
 * Runs build scripts end to end through the service's runners against a fresh database.
 * InitializeAsync clears the static caches and points the extension, temp and artifact paths into
 * the database's data directory. It then creates application 1, an Integration environment with a
 * local-agent server, and a "Main" pipeline whose Build stage runs script "Build" on that server,
 * and starts the runners and the service messenger. RunBuildAsync commits the given files to a
 * local Git repository, creates and promotes a build, triggers the execution dispatcher and waits
 * for the deployment. BuildAsync adds the checks for one failing test. The tests then read test
 * results, logs, artifacts or containers from the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.Git;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Executions;

/// <summary>
/// Scripts as the .NET and Python build templates write them, run by the service's runners with the stand-in extensions as the program
/// lays them out: a build of a local Git repository's small project, one of whose tests fails, or whose npm build writes a file.
/// </summary>
[Collection("Database")]
public sealed class BuildTemplateScriptTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    private Runners runners;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // The database is new for each test, so these static caches are cleared of anything loaded
        // from an earlier one.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        // Installed extensions, the cache and the extension packages shipped beside the test
        // binaries in Extensions.
        ExtensionsManager.SetEnvironmentConfiguration(Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "Extensions")).FullName, Path.Combine(this.db.DataDirectory, "Cache"), Path.Combine(AppContext.BaseDirectory, "Extensions"));
        BuildMasterConfig.System.ServiceTempPath = Path.Combine(this.db.DataDirectory, "Temp");
        BuildMasterConfig.Artifacts.BasePath = Path.Combine(this.db.DataDirectory, "artifacts");
        // the builds that the scripts run leave no build servers behind
        Environment.SetEnvironmentVariable("MSBUILDDISABLENODEREUSE", "1");
        Environment.SetEnvironmentVariable("DOTNET_CLI_USE_MSBUILD_SERVER", "0");
        Environment.SetEnvironmentVariable("UseSharedCompilation", "false");

        // Application id 1 is the id the raft items, secure resources and builds below all use.
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Id\", \"Application_Name\") VALUES (1, 'App');");
        int environmentId = DB.Environments_CreateOrUpdateEnvironment("Integration", null, null, null, null).Value;
        // The local agent server "localhost" belongs to the Integration environment, whose id is
        // passed as a string.
        DB.Servers_CreateOrUpdateServer("localhost", new LocalAgent().SerializeToPersistedObjectXml(), true, false, $"{environmentId}", null, null, null);
        // ScriptId "Build" is the raft item that RunBuildAsync writes, and SpecificServersByName
        // with ["localhost"] sends the target to the server created above.
        var target = new PipelineStageTarget { ScriptId = "Build", EnvironmentName = "Integration", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost"] };
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Build", Targets = { target } } } }.ToJson());

        // The four runners start together; RunBuildAsync reaches the "Execution Dispatcher" one by
        // name through the messenger.
        this.runners = new Runners(new ExecutionDispatcherRunner(), new EventListenerRunner(), new ScheduledPromotionRunner(), new ServerCheckerRunner());
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.runners);
        this.runners.Start();
    }

    public async Task DisposeAsync()
    {
        // The runners are disposed before the database.
        this.runners.Dispose();
        await this.db.DisposeAsync();
    }

    [Fact]
    public async Task TheDotNetTemplatesScriptChecksOutBuildsAndTestsAndTheTestsAreTheBuilds()
    {
        var build = await this.BuildAsync(
            """
            ##AH:ScriptTemplate=CreateDotNetBuildEditor
            {
                Git::Checkout-Code;
                DotNet::Build(Project: Calc/Calc.csproj, Configuration: Release, Output: publish);
                DotNet::Test(Project: Calc.Tests/Calc.Tests.csproj);
                Create-Artifact(Name: Default, From: publish);
            }
            """,
            ("nuget.config", """<configuration><packageSources><clear /><add key="offline" value="/opt/nuget/packages" /></packageSources></configuration>"""),
            ("Calc/Calc.csproj", """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>"""),
            ("Calc/Calc.cs", "namespace Calc; public static class Math2 { public static int Add(int a, int b) => a + b; }"),
            ("Calc.Tests/Calc.Tests.csproj", """
                <Project Sdk="Microsoft.NET.Sdk">
                  <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
                  <ItemGroup>
                    <PackageReference Include="Microsoft.NET.Test.Sdk" Version="18.0.1" />
                    <PackageReference Include="xunit" Version="2.9.3" />
                    <PackageReference Include="xunit.runner.visualstudio" Version="3.1.5" />
                    <ProjectReference Include="../Calc/Calc.csproj" />
                  </ItemGroup>
                </Project>
                """),
            ("Calc.Tests/MathTests.cs", "namespace Calc.Tests; public class MathTests { [Xunit.Fact] public void Adds() => Xunit.Assert.Equal(3, Math2.Add(1, 2)); [Xunit.Fact] public void AddsWrongly() => Xunit.Assert.Equal(5, Math2.Add(2, 2)); }"));

        // Each result carries its group (the test project, or PyUnit), the full test name and P or
        // F.
        var results = await DB.BuildTestResults_GetTestResultsAsync(build.ExecutionId);
        // Ordered so the check does not depend on the order the results are stored in.
        Assert.Equal([("Calc.Tests", "Calc.Tests.MathTests.Adds", "P"), ("Calc.Tests", "Calc.Tests.MathTests.AddsWrongly", "F")], results.Select(r => (r.Group_Name, r.Test_Name, r.TestStatus_Code)).Order());
        Assert.Contains("Assert.Equal() Failure", results.Single(r => r.TestStatus_Code == "F").TestResult_Text);
        Assert.Contains(build.Log, l => l.Contains("Build succeeded"));
    }

    [Fact]
    public async Task ThePythonTemplatesScriptChecksOutInstallsAndTestsAndTheTestsAreTheBuilds()
    {
        var build = await this.BuildAsync(
            """
            ##AH:ScriptTemplate=CreatePythonBuildEditor
            {
                Git::Checkout-Code;
                Pip::Install-Packages;
                Python::Execute-PyUnit;
                Create-Artifact(Name: Default);
            }
            """,
            ("requirements.txt", ""),
            ("calc.py", "def add(a, b):\n    return a + b\n"),
            ("test_calc.py", "import unittest\nimport calc\n\nclass CalcTests(unittest.TestCase):\n    def test_adds(self):\n        self.assertEqual(3, calc.add(1, 2))\n    def test_adds_wrongly(self):\n        self.assertEqual(5, calc.add(2, 2))\n"));

        var results = await DB.BuildTestResults_GetTestResultsAsync(build.ExecutionId);
        Assert.Equal([("PyUnit", "test_calc.CalcTests.test_adds", "P"), ("PyUnit", "test_calc.CalcTests.test_adds_wrongly", "F")], results.Select(r => (r.Group_Name, r.Test_Name, r.TestStatus_Code)).Order());
        // The failing test compares 5 with add(2, 2), which is 4, and its text must carry Python's
        // assertion message.
        Assert.Contains("AssertionError: 5 != 4", results.Single(r => r.TestStatus_Code == "F").TestResult_Text);
    }

    [Fact]
    public async Task TheDotNetTemplatesNpmStepsInstallAndBuildTheNpmProjectAndWhatItsBuildWritesIsInTheArtifact()
    {
        // AdditionalArguments "-- release" passes release to build.js as argv[2], which writes
        // dist/site.txt containing "built for release"; the artifact is made from web/dist, so the
        // entry is site.txt at the root of the zip.
        var (buildId, executionId, log) = await this.RunBuildAsync(
            """
            ##AH:ScriptTemplate=CreateDotNetBuildEditor
            {
                Git::Checkout-Code;
                npm::Install(SourceDirectory: web);
                npm::Build(SourceDirectory: web, AdditionalArguments: "-- release");
                Create-Artifact(Name: Default, From: web/dist);
            }
            """,
            ("web/package.json", """{ "name": "web", "version": "1.0.0", "private": true, "scripts": { "build": "node build.js" } }"""),
            ("web/build.js", "const fs = require('fs'); fs.mkdirSync('dist'); fs.writeFileSync('dist/site.txt', 'built for ' + process.argv[2]);"));

        // The log is the assertion message, so a failed build shows why it failed.
        Assert.True(DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "S", string.Join("\n", log));
        Assert.Contains(log, l => l.Contains("node build.js release"));
        using var zip = await (await Artifact.GetArtifactAsync(buildId, "Default")).OpenZipAsync();
        using var reader = new StreamReader(Assert.Single(zip.Entries, e => e.FullName == "site.txt").Open());
        Assert.Equal("built for release", reader.ReadToEnd());
    }

    [Fact]
    public async Task AnImageThatTheDockerBuildMakesIsAttachedToTheBuildAndTheRunTemplatesDefaultsDeployIt()
    {
        // Docker repository resource "shop" in application 1; RunBuildAsync finds it by name and
        // sets it as the build's Docker info.
        DB.SecureResources_CreateOrUpdateSecureResource("shop", null, 1, "D", new GenericDockerRepository { Repository = "registry.local/shop" }.SerializeToPersistedObjectXml());
        var (buildId, executionId, log) = await this.RunBuildAsync(
            """
            Docker::Build-Image(Tag: 1.0-pre.$BuildNumber);
            Docker::Run-Container(Repository: $DockerRepositoryResource, Tag: $DockerTag);
            """,
            ("Dockerfile", "FROM scratch"));

        Assert.True(DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "S", string.Join("\n", log));
        var container = Assert.Single(DB.Containers_GetContainers(1), c => c.Build_Id == buildId);
        Assert.Equal(("registry.local/shop", "shop", "1.0-pre.1"), (container.Repository_Name, container.SecureResource_Name, container.Tag_Name));
        Assert.Contains(log, l => l.Contains("Repository: shop, Tag: 1.0-pre.1"));
    }

    /// <summary>
    /// Runs <paramref name="script"/> as <see cref="RunBuildAsync"/> does; once its failing test has failed it, the target's execution
    /// and log, after checking that the build's Tests tab (which lists the test results of the build's stage executions) finds them.
    /// </summary>
    private async Task<(int ExecutionId, List<string> Log)> BuildAsync(string script, params (string Path, string Text)[] files)
    {
        var (buildId, executionId, log) = await this.RunBuildAsync(script, files);
        // Requires both the "1 failed." line in the log and execution status E; the log is shown
        // if either is missing.
        Assert.True(log.Any(l => l.Contains("1 failed.")) && DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "E", string.Join("\n", log));
        // The Tests tab must hold exactly one row for this build, with one passed test and one
        // failed test.
        var tab = Assert.Single(await DB.BuildTestResults_GetTestGroupResultsForApplicationAsync(1, null), g => g.Build_Id == buildId);
        Assert.Equal((1, 1), (tab.Passed_Tests, tab.Failed_Tests));
        // The row's Execution_Id must resolve to a pipeline stage target execution.
        Assert.NotNull(await DB.Builds_GetPipelineStageTargetExecutionAsync(tab.Execution_Id));
        return (executionId, log);
    }

    /// <summary>
    /// Commits the files to a local Git repository of the application, creates a build of its main branch and deploys it to the pipeline's
    /// Build stage, whose target runs <paramref name="script"/>; once that has run, the build and the target's execution and log.
    /// </summary>
    private async Task<(int BuildId, int ExecutionId, List<string> Log)> RunBuildAsync(string script, params (string Path, string Text)[] files)
    {
        var repository = Path.Combine(this.db.DataDirectory, "repo");
        // Creates the repository under the data directory; the path is fixed, so each test calls
        // RunBuildAsync only once.
        Git(this.db.DataDirectory, "init", "-b", "main", repository);
        foreach (var (path, text) in files)
        {
            // Creates the parent folders of nested paths such as Calc/Calc.cs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repository, path)));
            File.WriteAllText(Path.Combine(repository, path), text);
        }
        Git(repository, "add", ".");
        // The -c options give the commit an author without needing any global Git configuration.
        Git(repository, "-c", "user.name=t", "-c", "user.email=t@example", "commit", "-m", "small project");
        DB.SecureResources_CreateOrUpdateSecureResource("repo", null, 1, "R", new GenericGitRepository { RepositoryUrl = repository }.SerializeToPersistedObjectXml());
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", script);
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        // Ties the build to resource "repo" and branch main, which is where Git::Checkout-Code
        // takes its source from.
        await new DB.Context().Builds_SetGitInfoAsync(build.BuildId, "repo", "main", null);
        // The build's Docker info is set only when resource "shop" exists, which only the Docker
        // test creates.
        if (DB.SecureResources_GetSecureResources(1).Any(r => r.SecureResource_Name == "shop"))
            new DB.Context().Builds_SetDockerInfo(build.BuildId, "shop");

        // Promotes the build to the Build stage and creates that stage's execution; the returned
        // id is the deployment execution.
        var deployment = await new DB.Context().Builds_CreateStageExecutionAsync(await new DB.Context().Builds_PromoteBuildAsync(build.BuildId, "Build", "alice", false, null), null, null, "alice");
        // Asks the dispatcher runner to run now instead of on its schedule.
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        // Polls every 500 ms for up to 4 minutes until run state C; on timeout it goes on, and the
        // queries and asserts after it report the failure.
        for (var until = DateTime.UtcNow.AddMinutes(4); DB.Executions_GetExecution(deployment).ExecutionRunState_Code != "C" && DateTime.UtcNow < until;)
            await Task.Delay(500);

        // The target execution belongs to the deployment; the cast expects exactly such a row to
        // exist.
        var executionId = (int)await this.db.ScalarAsync($"SELECT \"Execution_Id\" FROM \"PipelineStageTargetExecutions\" WHERE \"PipelineStageDeploymentExecution_Id\" = {deployment}");
        // Log entries are UTF-8 bytes; a null text becomes an empty line.
        var log = (await DB.Executions_GetLogEntriesAsync(executionId, null, null, true)).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text ?? [])).ToList();
        return (build.BuildId, executionId, log);
    }

    private static void Git(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            info.ArgumentList.Add(a);
        using var process = Process.Start(info);
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full pipe on one stream cannot block git while the other is being read.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test with the git command and its error text.
        Assert.True(process.ExitCode == 0, "git " + string.Join(' ', args) + ": " + error.Result);
    }

    private sealed class Runners(params TaskRunner[] runners) : TaskRunnerManager(runners);
}
