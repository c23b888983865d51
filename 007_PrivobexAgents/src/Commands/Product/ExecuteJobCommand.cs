using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Agents.Commands.Product
{
    /// <summary>
    /// Runs a <see cref="RemoteJob"/> on the agent: the job's type name and data go there, the job's log messages are
    /// posted back (a level byte, then the text) while it runs, and its response comes back. Cancelling cancels the job.
    /// </summary>
    [AgentCommand(MessageTypeCodes.JobMessage)]
    internal sealed class ExecuteJobCommand : AgentCommand<object?>
    {
        private readonly CancellationTokenSource cancellation = new();

        public RemoteJob? Job { get; set; }

        public override Task<object?> GetResponseAsync()
        {
            var job = this.Job!;
            job.SetLogger((level, message) =>
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                var data = new byte[bytes.Length + 1];
                data[0] = (byte)level;
                bytes.CopyTo(data, 1);
                this.PostData(data);
            });
            return job.ExecuteAsync(this.cancellation.Token);
        }
        public override void Cancel() => this.cancellation.Cancel();

        /// <summary>Raises a log message that the job posted on the caller's copy of the job.</summary>
        public void OnData(Stream data)
        {
            var level = (MessageLevel)data.ReadByte();
            using var reader = new StreamReader(data, Encoding.UTF8);
            this.Job?.OnMessageLogged(level, reader.ReadToEnd());
        }

        public override void SerializeResponse(Stream stream, object? result) => this.Job!.SerializeResponse(stream, result);
        public override object? DeserializeResponse(Stream stream) => this.Job!.DeserializeResponse(stream);

        protected override void Serialize(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                writer.Write(this.Job!.GetType().AssemblyQualifiedName!);
            this.Job.Serialize(stream);
        }
        protected override void Deserialize(Stream stream)
        {
            string typeName;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                typeName = reader.ReadString();
            var type = Type.GetType(typeName, throwOnError: false) ?? throw new TypeLoadException($"The job type {typeName} is not available on the agent.");
            this.Job = (RemoteJob)Activator.CreateInstance(type)!;
            this.Job.Deserialize(stream);
        }
    }
}
