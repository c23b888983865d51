// Stands in for an SMTP server, which these machines lack: the program sends its mail (the Send-Email operation of event
// listeners and pipeline steps, the SMTP settings page's test mail) through the server of its SMTP settings. This stand-in
// takes every mail on 127.0.0.1 and keeps it, as it was sent, in a file <folder>/<time>-<n>.eml.
//   SmtpServerStandIn --folder <dir> [--port 2525]
//   point the server at it on the SMTP settings page (Administration): host 127.0.0.1, that port, SSL off
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpServerStandIn;

public static class MailFolderServer
{
    public static async Task<int> Main(string[] args)
    {
        var folder = Argument(args, "--folder");
        if (folder == null || !int.TryParse(Argument(args, "--port") ?? "2525", out var port))
        {
            Console.Error.WriteLine("usage: SmtpServerStandIn --folder <dir> [--port 2525]");
            return 1;
        }

        var server = Create(folder, port);
        Console.WriteLine($"Listening on 127.0.0.1:{port}; mail is kept in {Path.GetFullPath(folder)}");
        await server.StartAsync(CancellationToken.None);
        return 0;
    }

    /// <summary>The stand-in on 127.0.0.1:<paramref name="port"/>, keeping mail in <paramref name="folder"/>; not yet started.</summary>
    public static SmtpServer.SmtpServer Create(string folder, int port)
    {
        Directory.CreateDirectory(folder);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderMessageStore(folder));
        return new SmtpServer.SmtpServer(options, services);
    }

    private static string? Argument(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>Writes each message to a file of its own, whole once it has its name.</summary>
    private sealed class FolderMessageStore(string folder) : MessageStore
    {
        private static int count;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref count)}.eml");
            await using (var file = File.Create(path + ".part"))
            {
                foreach (var segment in buffer)
                    await file.WriteAsync(segment, cancellationToken);
            }
            File.Move(path + ".part", path);
            return SmtpResponse.Ok;
        }
    }
}
