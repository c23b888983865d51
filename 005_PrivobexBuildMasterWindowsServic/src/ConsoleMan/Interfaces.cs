using System.Threading;
using System.Threading.Tasks;

namespace ConsoleMan;

/// <summary>
/// What every command and option names about itself: the word typed on the command line and the
/// text shown in help.
/// </summary>
public interface IConsoleNamed
{
    static abstract string Name { get; }
    static abstract string Description { get; }
}

/// <summary>
/// A command that holds other commands, such as the program itself or "database".
/// </summary>
public interface IConsoleCommandContainer : IConsoleNamed
{
    static abstract void Configure(ICommandBuilder builder);
}

/// <summary>
/// A command that runs: its options are registered in Configure and it is run with what was parsed.
/// </summary>
public interface IConsoleCommand : IConsoleNamed
{
    static abstract void Configure(ICommandBuilder builder);
    static abstract Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken);
}

/// <summary>
/// An option that takes a value (--name=value or --name value).
/// </summary>
public interface IConsoleOption : IConsoleNamed
{
    static abstract bool Required { get; }
    /// <summary>Hidden options are accepted but left out of help.</summary>
    static virtual bool Undisclosed => false;
    /// <summary>Used when the option is not given; null means there is none.</summary>
    static virtual string DefaultValue => null;
}

/// <summary>
/// An option without a value; giving it sets the flag.
/// </summary>
public interface IConsoleFlagOption : IConsoleNamed
{
    static virtual bool Undisclosed => false;
}

/// <summary>
/// An option whose value is one of the names of <typeparamref name="TEnum"/>.
/// </summary>
public interface IConsoleEnumOption<TEnum> : IConsoleOption where TEnum : struct, System.Enum
{
}

public interface ICommandBuilder
{
    ICommandBuilder WithCommand<TCommand>() where TCommand : IConsoleNamed;
    ICommandBuilder WithOption<TOption>() where TOption : IConsoleNamed;
}
