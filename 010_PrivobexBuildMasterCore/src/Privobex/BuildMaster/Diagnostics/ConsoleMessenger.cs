using System;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Diagnostics;

/// <summary>
/// Writes log messages to the console: errors to standard error, the rest to standard output.
/// </summary>
public sealed class ConsoleMessenger : IMessenger
{
    public void Initialize()
    {
    }

    public void Message(IMessage message)
    {
        var text = $"{DateTime.Now:HH:mm:ss} [{message.Level}] {message.Message}";
        if (message.Exception is not null)
            text += Environment.NewLine + message.Exception;
        if (message.Level == MessageLevel.Error)
            Console.Error.WriteLine(text);
        else
            Console.WriteLine(text);
    }

    public void Terminate()
    {
    }
}
