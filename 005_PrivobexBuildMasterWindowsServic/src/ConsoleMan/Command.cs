/*
 * Builds a tree of commands from types that implement the console interfaces and runs one of them
 * from command-line arguments. Create, WithCommand and WithOption build the tree at startup
 * through each type's static Configure. ExecuteAsync walks the leading arguments down through
 * containers until it reaches a command that has an execute delegate. It then parses the remaining
 * arguments into values and flags keyed by option type, applies defaults and required checks, and
 * passes them to that delegate in a CommandContext. Help is written from the same tree whenever
 * selection or parsing stops early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ConsoleMan;

/// <summary>
/// A command-line program built from command classes: <c>Command.Create&lt;Program&gt;().ExecuteAsync(args)</c>
/// picks the command named by the leading arguments, parses its options and runs it. Help is made
/// from the names and descriptions.
/// </summary>
public sealed class Command : ICommandBuilder
{
    private readonly List<Command> commands = [];
    private readonly List<OptionInfo> options = [];
    /// <summary>
    /// Set only by CreateCommand; null marks a container, which ExecuteAsync keeps descending
    /// through.
    /// </summary>
    private Func<CommandContext, CancellationToken, Task<int>> execute;

    private Command(string name, string description)
    {
        this.Name = name;
        this.Description = description;
    }

    public string Name { get; }
    public string Description { get; }

    public static Command Create<TContainer>() where TContainer : IConsoleCommandContainer
    {
        var command = new Command(TContainer.Name, TContainer.Description);
        TContainer.Configure(command);
        return command;
    }

    public ICommandBuilder WithCommand<TCommand>() where TCommand : IConsoleNamed
    {
        // Static abstract members are reachable only through a generic parameter, so the matching
        // private factory is looked up by name and closed over TCommand; any type that is not an
        // IConsoleCommand is built as a container.
        var kind = typeof(IConsoleCommand).IsAssignableFrom(typeof(TCommand)) ? nameof(CreateCommand) : nameof(CreateContainer);
        var method = typeof(Command).GetMethod(kind, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(TCommand));
        this.commands.Add((Command)method.Invoke(null, null));
        return this;
    }

    public ICommandBuilder WithOption<TOption>() where TOption : IConsoleNamed
    {
        // The same dispatch for options: any type that is not an IConsoleOption is described as a
        // flag.
        var kind = typeof(IConsoleOption).IsAssignableFrom(typeof(TOption)) ? nameof(DescribeOption) : nameof(DescribeFlag);
        var method = typeof(Command).GetMethod(kind, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(TOption));
        this.options.Add((OptionInfo)method.Invoke(null, null));
        return this;
    }

    public Task<int> ExecuteAsync(string[] args) => this.ExecuteAsync(args, CancellationToken.None);

    public async Task<int> ExecuteAsync(string[] args, CancellationToken cancellationToken)
    {
        var path = new List<Command> { this };
        var current = this;
        int i = 0;
        // Leading words select nested commands until a runnable command is reached.
        while (current.execute is null)
        {
            // Running out of words at a container shows help and returns -1, while an explicit
            // help word returns 0; for example, args [] gives -1 and args ["help"] gives 0.
            if (i >= args.Length || IsHelp(args[i]))
            {
                current.WriteHelp(path);
                return i < args.Length ? 0 : -1;
            }

            // Command names match case-insensitively, and the first match in registration order
            // wins.
            var next = current.commands.FirstOrDefault(c => string.Equals(c.Name, args[i], StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                CM.WriteError($"Unknown command: {args[i]}");
                current.WriteHelp(path);
                return -1;
            }

            path.Add(next);
            current = next;
            i++;
        }

        var values = new Dictionary<Type, string>();
        var flags = new HashSet<Type>();
        for (; i < args.Length; i++)
        {
            var arg = args[i];
            if (IsHelp(arg))
            {
                current.WriteHelp(path);
                return 0;
            }

            // eq > 0 splits at the first '=', so "--out=a=b" gives name "--out" and value "a=b";
            // an argument that starts with '=' is taken whole as a name.
            int eq = arg.IndexOf('=');
            var name = eq > 0 ? arg[..eq] : arg;
            var option = current.options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (option is null)
            {
                CM.WriteError($"Unknown option: {name}");
                current.WriteHelp(path);
                return -1;
            }

            // For a flag, any text after '=' is ignored.
            if (option.IsFlag)
            {
                flags.Add(option.Type);
            }
            else if (eq > 0)
            {
                // Repeating an option overwrites the earlier value, so the last one given wins.
                values[option.Type] = arg[(eq + 1)..];
            }
            else if (i + 1 < args.Length)
            {
                // The next argument is taken as the value even when it looks like an option, so
                // "--a --b" gives --a the value "--b".
                values[option.Type] = args[++i];
            }
            else
            {
                CM.WriteError($"{option.Name}: a value is required.");
                return -1;
            }
        }

        // Defaults fill only options that were not given, so an option with a default is never
        // reported missing, even when it is marked required.
        foreach (var option in current.options.Where(o => !o.IsFlag))
        {
            if (values.ContainsKey(option.Type))
                continue;
            if (option.DefaultValue is not null)
                values[option.Type] = option.DefaultValue;
            else if (option.Required)
            {
                CM.WriteError($"{option.Name}: this option is required.");
                current.WriteHelp(path);
                return -1;
            }
        }

        // The command's exit code is returned unchanged; parse errors above return -1 instead.
        return await current.execute(new CommandContext(values, flags), cancellationToken);
    }

    private static bool IsHelp(string arg) => arg is "help" or "--help" or "-h" or "-?" or "/?";

    private void WriteHelp(List<Command> path)
    {
        var usage = string.Join(" ", path.Select(c => c.Name));
        Console.WriteLine(this.Description);
        Console.WriteLine();
        if (this.execute is null)
        {
            Console.WriteLine($"Usage: {usage} <command> [options]");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            CM.WriteTable(this.commands.Select(c => (c.Name, c.Description)));
        }
        else
        {
            var visible = this.options.Where(o => !o.Undisclosed).ToList();
            // Flags are shown in brackets, required options without a default are shown bare, and
            // all other options are shown in brackets; undisclosed options are left out here but
            // are still parsed.
            Console.WriteLine($"Usage: {usage}" + string.Concat(visible.Select(o => o.IsFlag ? $" [{o.Name}]" : o.Required && o.DefaultValue is null ? $" {o.Name}=<value>" : $" [{o.Name}=<value>]")));
            if (visible.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Options:");
                CM.WriteTable(visible.Select(o => (o.Name, o.Description)));
            }
        }
    }

    private static Command CreateCommand<T>() where T : IConsoleCommand
    {
        var command = new Command(T.Name, T.Description) { execute = T.ExecuteAsync };
        T.Configure(command);
        return command;
    }

    private static Command CreateContainer<T>() where T : IConsoleCommandContainer
    {
        var command = new Command(T.Name, T.Description);
        T.Configure(command);
        return command;
    }

    private static OptionInfo DescribeOption<T>() where T : IConsoleOption => new(typeof(T), T.Name, T.Description, false, T.Required, T.Undisclosed, T.DefaultValue);

    /// <summary>
    /// Flags are never required and have no default, so the checks in ExecuteAsync pass over them.
    /// </summary>
    private static OptionInfo DescribeFlag<T>() where T : IConsoleFlagOption => new(typeof(T), T.Name, T.Description, true, false, T.Undisclosed, null);

    /// <summary>
    /// Type is the key shared with CommandContext lookups; Name is what is matched on the command
    /// line.
    /// </summary>
    private sealed record OptionInfo(Type Type, string Name, string Description, bool IsFlag, bool Required, bool Undisclosed, string DefaultValue);
}
