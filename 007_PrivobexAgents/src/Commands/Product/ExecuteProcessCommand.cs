using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Commands.Product
{
    /// <summary>
    /// Runs a process on the agent's machine. While it runs, each line of its output is posted to the caller (a byte,
    /// 0 for standard output or 1 for standard error, then the line in UTF-8); data submitted to the command is written
    /// to its standard input, and empty data closes it. The response is the exit code. Cancelling kills the process.
    /// </summary>
    [AgentCommand(MessageTypeCodes.ExecuteProcess)]
    internal sealed class ExecuteProcessCommand : AgentCommand<int>
    {
        private readonly TaskCompletionSource<Process> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private volatile bool cancelled;

        public string FileName { get; set; } = string.Empty;
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public Dictionary<string, string> EnvironmentVariables { get; set; } = [];

        public override async Task<int> GetResponseAsync()
        {
            var startInfo = new ProcessStartInfo(this.FileName, this.Arguments ?? string.Empty)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };
            if (!string.IsNullOrEmpty(this.WorkingDirectory))
                startInfo.WorkingDirectory = this.WorkingDirectory;
            foreach (var v in this.EnvironmentVariables)
                startInfo.Environment[v.Key] = v.Value;

            using var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (s, e) => this.PostLine(0, e.Data);
            process.ErrorDataReceived += (s, e) => this.PostLine(1, e.Data);
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                this.started.TrySetException(ex);
                throw;
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            this.started.TrySetResult(process);
            if (this.cancelled)
                Kill(process);

            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }

        public override void Cancel()
        {
            this.cancelled = true;
            if (this.started.Task.IsCompletedSuccessfully)
                Kill(this.started.Task.Result);
        }

        public override async Task SubmitDataAsync(byte[] data)
        {
            var process = await this.started.Task.ConfigureAwait(false);
            if (data.Length == 0)
            {
                process.StandardInput.Close();
                return;
            }

            await process.StandardInput.BaseStream.WriteAsync(data).ConfigureAwait(false);
            await process.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false);
        }

        public override void SerializeResponse(Stream stream, int result) => stream.WriteInt32(result);
        public override int DeserializeResponse(Stream stream) => stream.ReadInt32();

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(this.FileName);
            writer.Write(this.Arguments ?? string.Empty);
            writer.Write(this.WorkingDirectory ?? string.Empty);
            writer.Write(this.EnvironmentVariables.Count);
            foreach (var v in this.EnvironmentVariables)
            {
                writer.Write(v.Key);
                writer.Write(v.Value);
            }
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            this.FileName = reader.ReadString();
            this.Arguments = reader.ReadString();
            this.WorkingDirectory = reader.ReadString();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                this.EnvironmentVariables[reader.ReadString()] = reader.ReadString();
        }

        /// <summary>Reads a line posted by the process: whether it is standard error, and the text.</summary>
        public static (bool IsError, string Text) ReadLine(Stream data)
        {
            int kind = data.ReadByte();
            using var reader = new StreamReader(data, Encoding.UTF8);
            return (kind == 1, reader.ReadToEnd());
        }

        private void PostLine(byte kind, string? line)
        {
            if (line == null)
                return;

            var bytes = Encoding.UTF8.GetBytes(line);
            var data = new byte[bytes.Length + 1];
            data[0] = kind;
            bytes.CopyTo(data, 1);
            this.PostData(data);
        }
        private static void Kill(Process process)
        {
            try
            {
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // already exited
            }
        }
    }
}
