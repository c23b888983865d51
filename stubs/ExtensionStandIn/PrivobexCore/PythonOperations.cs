// Stands in for the PrivobexCore extension's Python operations (Pip::Install-Packages, Python::Execute-PyUnit), with the properties
// that the Python build template gives them: the python3 of the server in context, run through its agent. Python::Execute-PyUnit
// records the tests it ran as the execution's unit test results.
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.Extensions.Operations;

[ScriptAlias("Install-Packages")]
[ScriptNamespace("Pip")]
[DisplayName("Install pip Packages")]
[Description("Installs the packages that the working directory's requirements.txt names, with pip.")]
public sealed class PipInstallPackagesOperation : Operation, IExecutingOperation
{
    [Description("The package index installed from (a package source's name or an index URL); pip's own when not given.")]
    public string Source { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var requirements = PathEx.Combine(fileOps.DirectorySeparator, context.WorkingDirectory, "requirements.txt");
        if (!await fileOps.FileExistsAsync(requirements).ConfigureAwait(false))
        {
            this.LogInformation($"There is no {requirements}; no packages to install.");
            return;
        }

        var arguments = "-m pip install -r " + BuildToolRunner.Quote(requirements);
        if (!string.IsNullOrEmpty(this.Source))
        {
            var (index, _, _) = await BuildToolRunner.ResolvePackageSourceAsync((IBuildMasterContext)context, this.Source).ConfigureAwait(false);
            arguments += " --index-url " + BuildToolRunner.Quote(index);
        }

        this.LogInformation("Installing the packages of requirements.txt...");
        await BuildToolRunner.RunOrFailAsync(this, context, "python3", arguments).ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("Execute-PyUnit")]
[ScriptNamespace("Python")]
[DisplayName("Execute Python unit tests")]
[Description("Runs the unittest tests of the working directory (test*.py) and records their results as the build's unit test results.")]
public sealed class PythonExecutePyUnitOperation : Operation, IExecutingOperation
{
    // runs the tests that unittest discovers under a directory and writes each one's result to a JSON file
    private const string Runner = """
        import datetime, json, sys, unittest

        start_dir, out = sys.argv[1], sys.argv[2]
        results = []
        now = lambda: datetime.datetime.now(datetime.timezone.utc).isoformat()

        class Result(unittest.TextTestResult):
            def startTest(self, test):
                self.started = now()
                super().startTest(test)
            def record(self, test, status, text=''):
                results.append({'name': test.id(), 'status': status, 'text': text, 'start': getattr(self, 'started', now()), 'end': now()})
            def addSuccess(self, test):
                super().addSuccess(test); self.record(test, 'P')
            def addFailure(self, test, err):
                super().addFailure(test, err); self.record(test, 'F', self._exc_info_to_string(err, test))
            def addError(self, test, err):
                super().addError(test, err); self.record(test, 'F', self._exc_info_to_string(err, test))
            def addSkip(self, test, reason):
                super().addSkip(test, reason); self.record(test, 'I', reason)
            def addExpectedFailure(self, test, err):
                super().addExpectedFailure(test, err); self.record(test, 'P')
            def addUnexpectedSuccess(self, test):
                super().addUnexpectedSuccess(test); self.record(test, 'F', 'unexpected success')

        suite = unittest.defaultTestLoader.discover(start_dir, top_level_dir=start_dir)
        unittest.TextTestRunner(stream=sys.stdout, verbosity=2, resultclass=Result).run(suite)
        with open(out, 'w') as f:
            json.dump(results, f)
        """;

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var temp = BuildToolRunner.GetTempDirectory(fileOps, "_BMPY");
        try
        {
            var runner = PathEx.Combine(fileOps.DirectorySeparator, temp, "pyunit_runner.py");
            var resultsFile = PathEx.Combine(fileOps.DirectorySeparator, temp, "results.json");
            await BuildToolRunner.WriteTextAsync(fileOps, runner, Runner).ConfigureAwait(false);

            this.LogInformation($"Running the unit tests of {context.WorkingDirectory}...");
            int exitCode = await BuildToolRunner.RunAsync(this, context, "python3", $"{BuildToolRunner.Quote(runner)} {BuildToolRunner.Quote(context.WorkingDirectory)} {BuildToolRunner.Quote(resultsFile)}").ConfigureAwait(false);
            if (exitCode != 0 || !await fileOps.FileExistsAsync(resultsFile).ConfigureAwait(false))
                throw new ExecutionFailureException($"python3 exited with code {exitCode} before it wrote the test results.");

            using var json = JsonDocument.Parse(await fileOps.ReadFileBytesAsync(resultsFile).ConfigureAwait(false));
            var results = json.RootElement.EnumerateArray().Select(r => new TestResult(
                r.GetProperty("name").GetString(),
                r.GetProperty("status").GetString(),
                AH.NullIf(r.GetProperty("text").GetString(), string.Empty),
                DateTimeOffset.Parse(r.GetProperty("start").GetString(), CultureInfo.InvariantCulture).UtcDateTime,
                DateTimeOffset.Parse(r.GetProperty("end").GetString(), CultureInfo.InvariantCulture).UtcDateTime)).ToList();
            await BuildToolRunner.RecordTestResultsAsync(this, context, "PyUnit", results).ConfigureAwait(false);
        }
        finally
        {
            await fileOps.DeleteDirectoryAsync(temp).ConfigureAwait(false);
        }
    }

    public ExecutingOperationProgress GetProgress() => null;
}
