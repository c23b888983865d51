/*
 * Tests a console command framework on a small tree: the root App holds run and database, and
 * database holds dump. RunAsync swaps Console.Out and Console.Error for StringWriters, runs
 * Command.Create<App>().ExecuteAsync(args) and restores both writers in a finally block. It
 * returns the exit code with the captured output and error text. The commands write what they
 * parsed into the static fields Run.Seen and Dump.File, which tests read after each call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ConsoleMan;
using Xunit;

namespace BuildMaster.Tests;

/// <summary>
/// Console writers are process-wide, and tests in one xUnit collection do not run in parallel with
/// each other.
/// </summary>
[Collection("Console")]
public sealed class ConsoleManTests
{
    private sealed class App : IConsoleCommandContainer
    {
        public static string Name => "app";
        public static string Description => "Test program.";
        public static void Configure(ICommandBuilder builder) => builder.WithCommand<Run>().WithCommand<Db>();
    }

    private enum Mode { Both, ServiceOnly }

    private sealed class Run : IConsoleCommand
    {
        public static string Name => "run";
        public static string Description => "Runs it.";
        public static void Configure(ICommandBuilder builder) => builder.WithOption<ModeOption>().WithOption<PidOption>().WithOption<SFlag>();
        public static string Seen;
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            // Yields the parsed pid, or null when --pid was not given.
            var pid = context.TryGetOption<PidOption, int>(out var p) ? p : null as int?;
            // Formats as mode|pid|flag; for example, "run --mode=serviceonly --pid 42 -s" gives
            // "ServiceOnly|42|True", and a bare "RUN" gives "Both||False", because the null pid
            // prints as empty.
            Seen = $"{context.GetEnumValue<ModeOption, Mode>()}|{pid}|{context.HasFlag<SFlag>()}";
            return Task.FromResult(7);
        }
    }

    private sealed class ModeOption : IConsoleEnumOption<Mode>
    {
        public static bool Required => false;
        public static string Name => "--mode";
        public static string Description => string.Empty;
        /// <summary>
        /// An undisclosed option is left out of the help text, which is why "run --help" must not
        /// show --mode.
        /// </summary>
        public static bool Undisclosed => true;
        /// <summary>
        /// "both" is parsed to Mode.Both, so enum values match regardless of case.
        /// </summary>
        public static string DefaultValue => "both";
    }

    private sealed class PidOption : IConsoleOption
    {
        public static bool Required => false;
        public static string Name => "--pid";
        public static string Description => "Process id";
    }

    private sealed class SFlag : IConsoleFlagOption
    {
        public static string Name => "-s";
        public static string Description => string.Empty;
    }

    private sealed class Db : IConsoleCommandContainer
    {
        public static string Name => "database";
        public static string Description => "Database commands";
        public static void Configure(ICommandBuilder builder) => builder.WithCommand<Dump>();
    }

    private sealed class Dump : IConsoleCommand
    {
        public static string Name => "dump";
        public static string Description => "Writes a backup";
        public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();
        public static string File;
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            File = context.GetOption<FileOption>();
            return Task.FromResult(0);
        }
    }

    private sealed class FileOption : IConsoleOption
    {
        /// <summary>
        /// Without --file, dump returns -1 and names --file on standard error.
        /// </summary>
        public static bool Required => true;
        public static string Name => "--file";
        public static string Description => "Output file";
    }

    private static async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        // The old writers are kept so they can be put back even when ExecuteAsync throws, as it
        // does for --mode=sideways.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            return (await Command.Create<App>().ExecuteAsync(args), o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    [Fact]
    public async Task ParsesNestedCommandsAndOptions()
    {
        // Both the --name=value and the --name value forms are accepted.
        Assert.Equal(7, (await RunAsync("run", "--mode=serviceonly", "--pid", "42", "-s")).Code);
        Assert.Equal("ServiceOnly|42|True", Run.Seen);

        // Command names match regardless of case.
        await RunAsync("RUN");
        Assert.Equal("Both||False", Run.Seen);

        Assert.Equal(0, (await RunAsync("database", "dump", "--file=x.bak")).Code);
        Assert.Equal("x.bak", Dump.File);
    }

    [Fact]
    public async Task PrintsHelpFromNamesAndDescriptions()
    {
        var top = await RunAsync();
        // With no arguments, the root prints its help, listing its subcommands and their
        // descriptions, and returns -1.
        Assert.Equal(-1, top.Code);
        Assert.Contains("Test program.", top.Out);
        Assert.Contains("database", top.Out);
        Assert.Contains("Database commands", top.Out);

        var run = await RunAsync("run", "--help");
        Assert.Contains("--pid", run.Out);
        Assert.DoesNotContain("--mode", run.Out);
    }

    [Fact]
    public async Task RefusesMissingRequiredOptionAndUnknownNames()
    {
        var missing = await RunAsync("database", "dump");
        Assert.Equal(-1, missing.Code);
        Assert.Contains("--file", missing.Err);

        Assert.Equal(-1, (await RunAsync("nosuch")).Code);
        Assert.Equal(-1, (await RunAsync("run", "--bogus")).Code);
        // An unknown command or option returns -1, but an invalid enum value throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => RunAsync("run", "--mode=sideways"));
    }
}
