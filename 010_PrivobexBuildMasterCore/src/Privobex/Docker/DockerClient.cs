/*
 * Runs docker commands on a server through the agent's remote process executer and turns their
 * output into results. Every command goes through the static RunAsync, which picks the program and
 * argument prefix from the DockerClientType and returns the exit code. The instance DockerAsync
 * adds the per-client events, and the other instance methods build their argument strings on top
 * of it. DockerLoginAsync remembers the registry so that a later DockerLogoutAsync can leave it.
 * GetContainersAsync combines the JSON rows of docker ps with the registry digests that docker
 * image inspect reports for their images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Extensibility.Agents;

namespace Privobex.Docker
{
    /// <summary>Runs the docker command-line program on a server through its agent.</summary>
    public sealed class DockerClient
    {
        private readonly Agent agent;
        private readonly DockerClientType type;
        /// <summary>
        /// Set only by a successful DockerLoginAsync and cleared by DockerLogoutAsync; it is null
        /// while logged out.
        /// </summary>
        private string loggedInRegistry;

        public DockerClient(Agent agent, DockerClientType type)
        {
            this.agent = agent ?? throw new ArgumentNullException(nameof(agent));
            this.type = type;
        }

        /// <summary>Raised for each line docker writes to standard output.</summary>
        public event EventHandler<ProcessDataReceivedEventArgs> OutputReceived;
        /// <summary>Raised for each line docker writes to standard error.</summary>
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorReceived;

        /// <summary>
        /// The version of the docker server reachable with <paramref name="type"/>, or null when there is no docker
        /// (or <paramref name="processExecuter"/> is no <see cref="IRemoteProcessExecuter"/>).
        /// </summary>
        public static async Task<string> CheckForDockerAsync(object processExecuter, DockerClientType type, CancellationToken cancellationToken = default)
        {
            if (processExecuter is not IRemoteProcessExecuter exec)
                return null;

            try
            {
                var lines = new List<string>();
                // The format makes docker print only the server version. The exit code is nonzero
                // when the client runs but cannot reach a server.
                var exitCode = await RunAsync(exec, type, "version --format \"{{.Server.Version}}\"", (s, e) => lines.Add(e.Data), null, cancellationToken).ConfigureAwait(false);
                // Blank lines are skipped, so the first line with text is taken as the version.
                var version = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
                return exitCode == 0 ? version : null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of reading it as "no
                // docker".
                throw;
            }
            catch
            {
                // the program could not be started: there is no docker
                return null;
            }
        }

        /// <summary>Runs docker with <paramref name="arguments"/> and returns its exit code.</summary>
        public Task<int> DockerAsync(string arguments, EventHandler<ProcessDataReceivedEventArgs> outputDataReceived = null, EventHandler<ProcessDataReceivedEventArgs> errorDataReceived = null, CancellationToken cancellationToken = default)
        {
            // The executer is fetched from the agent on every call rather than kept in a field.
            var exec = this.agent.GetService<IRemoteProcessExecuter>();
            // For each line the client's own event is raised first, then the per-call handler,
            // both with this client as the sender.
            return RunAsync(
                exec,
                this.type,
                arguments,
                (s, e) => { this.OutputReceived?.Invoke(this, e); outputDataReceived?.Invoke(this, e); },
                (s, e) => { this.ErrorReceived?.Invoke(this, e); errorDataReceived?.Invoke(this, e); },
                cancellationToken
            );
        }

        /// <summary>Logs in to <paramref name="registry"/>; throws when docker refuses.</summary>
        public async Task DockerLoginAsync(string registry, string userName, string password, CancellationToken cancellationToken = default)
        {
            // Registry, user name and password go through Quote, so values with spaces or double
            // quotes stay single arguments.
            var exitCode = await this.DockerAsync($"login {Quote(registry)} -u {Quote(userName)} -p {Quote(password)}", cancellationToken: cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
                throw new InvalidOperationException($"docker login to {registry} failed with exit code {exitCode}.");

            // Recorded only after docker accepted the login; a second login replaces the registry
            // that logout will use.
            this.loggedInRegistry = registry;
        }

        /// <summary>Logs out of the registry of the last <see cref="DockerLoginAsync"/>; does nothing without one.</summary>
        public async Task DockerLogoutAsync(CancellationToken cancellationToken = default)
        {
            var registry = this.loggedInRegistry;
            if (registry is null)
                return;

            // Cleared before logout runs, so a logout that fails or is cancelled is not tried
            // again; its exit code is ignored.
            this.loggedInRegistry = null;
            await this.DockerAsync("logout " + Quote(registry), cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>All containers on the host, running or not.</summary>
        public async Task<IReadOnlyList<ContainerInfo>> GetContainersAsync(CancellationToken cancellationToken = default)
        {
            var rows = new List<JObject>();
            // With this format each container is one JSON line with Names, Image, State, Status
            // and CreatedAt. Only lines starting with '{' are parsed, and --no-trunc keeps the
            // values uncut.
            var exitCode = await this.DockerAsync("ps -a --no-trunc --format \"{{json .}}\"", (s, e) => { if (e.Data?.TrimStart().StartsWith('{') == true) rows.Add(JObject.Parse(e.Data)); }, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
                throw new InvalidOperationException($"docker ps failed with exit code {exitCode}.");

            // registry digests of the images, one line per image in the order asked
            var images = rows.Select(r => (string)r["Image"]).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
            // Stays empty if the inspect below fails, and then every Digest is null.
            var digests = new Dictionary<string, string>();
            if (images.Count > 0)
            {
                var lines = new List<string>();
                // All distinct images go into one inspect call, which prints one RepoDigests line
                // per image in the order given; that is why index i pairs with images[i].
                if (await this.DockerAsync("image inspect --format \"{{json .RepoDigests}}\" " + string.Join(" ", images.Select(Quote)), (s, e) => lines.Add(e.Data), cancellationToken: cancellationToken).ConfigureAwait(false) == 0)
                {
                    // Bounded by both counts, so fewer output lines than images cannot index past
                    // the end.
                    for (int i = 0; i < images.Count && i < lines.Count; i++)
                    {
                        // RepoDigests is a JSON array such as ["nginx@sha256:ab12"], and only its
                        // first entry is used. An image with no registry prints [] and gets null.
                        var first = lines[i]?.Trim().StartsWith('[') == true ? JArray.Parse(lines[i]).Select(d => (string)d).FirstOrDefault() : null;
                        // The text after '@' is kept: for nginx@sha256:ab12, '@' is at index 5, so
                        // the digest is sha256:ab12. Without '@', IndexOf gives -1 and the whole
                        // string is kept.
                        digests[images[i]] = first?[(first.IndexOf('@') + 1)..];
                    }
                }
            }

            // The Image lookup falls back to an empty key, because GetValueOrDefault cannot take a
            // null key.
            return rows.Select(r => new ContainerInfo
            {
                Name = (string)r["Names"],
                Image = (string)r["Image"],
                Digest = digests.GetValueOrDefault((string)r["Image"] ?? string.Empty),
                State = (string)r["State"],
                Status = (string)r["Status"],
                CreatedDate = ParseCreatedAt((string)r["CreatedAt"])
            }).ToList();
        }

        // docker shows dates like "2024-05-01 12:34:56 +0000 UTC"
        internal static DateTimeOffset ParseCreatedAt(string s)
        {
            // An empty or missing value gives default, the minimum DateTimeOffset.
            if (string.IsNullOrWhiteSpace(s))
                return default;

            var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The third part is the offset without a colon, which zzz requires: "+0200" has length
            // 5, so a colon is inserted at index 3, giving "+02:00". The trailing zone name is
            // ignored.
            if (parts.Length >= 3 && DateTimeOffset.TryParseExact($"{parts[0]} {parts[1]} {parts[2].Insert(parts[2].Length - 2, ":")}", "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;

            // For any other form, a general parse is tried, reading a value without an offset as
            // UTC; if that fails too, default is returned.
            return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d) ? d : default;
        }

        private static async Task<int> RunAsync(IRemoteProcessExecuter exec, DockerClientType type, string arguments, EventHandler<ProcessDataReceivedEventArgs> output, EventHandler<ProcessDataReceivedEventArgs> error, CancellationToken cancellationToken)
        {
            // Wsl runs wsl with "-- docker" before the arguments. Default and Linux both run the
            // program named docker.
            var startInfo = type switch
            {
                DockerClientType.Wsl => new RemoteProcessStartInfo { FileName = "wsl", Arguments = "-- docker " + arguments },
                DockerClientType.Windows => new RemoteProcessStartInfo { FileName = "docker.exe", Arguments = arguments },
                _ => new RemoteProcessStartInfo { FileName = "docker", Arguments = arguments }
            };

            // The process is disposed when the method returns, after its exit code has been read.
            using var process = exec.CreateProcess(startInfo);
            if (output is not null)
                process.OutputDataReceived += output;
            if (error is not null)
                process.ErrorDataReceived += error;

            await process.StartAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitAsync(cancellationToken).ConfigureAwait(false);
            // -1 stands in when the executer reports no exit code, so it reads as a failure to
            // every caller that checks for 0.
            return process.ExitCode ?? -1;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes: a"b becomes "a\"b", and null
        /// becomes "".
        /// </summary>
        private static string Quote(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }
}
