using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>An agent service that runs jobs on the server and returns their results.</summary>
    public interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Work that is sent to an agent and run there; its result comes back to the caller. The agent makes the job from
    /// its type's name (so the type must be there too, with a public constructor without parameters) and
    /// <see cref="Deserialize"/>; what the job logs there is raised by <see cref="MessageLogged"/> here.
    /// </summary>
    public abstract class RemoteJob
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = false };
        private Action<MessageLevel, string>? log;

        /// <summary>Raised on the caller's side for each message the job logs on the agent.</summary>
        public event EventHandler<LogMessageEventArgs>? MessageLogged;

        /// <summary>Does the job's work on the server that runs it; the result goes back to the caller.</summary>
        public abstract Task<object?> ExecuteAsync(CancellationToken cancellationToken);

        /// <summary>Writes what the job needs on the agent: by default its public settable properties, as JSON.</summary>
        public virtual void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(JsonSerializer.Serialize(this.GetSettableProperties().ToDictionary(p => p.Name, p => p.GetValue(this)), JsonOptions));
        }
        /// <summary>Reads what <see cref="Serialize"/> wrote into this job.</summary>
        public virtual void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.ReadString(), JsonOptions) ?? [];
            foreach (var property in this.GetSettableProperties())
            {
                if (values.TryGetValue(property.Name, out var value))
                    property.SetValue(this, value.Deserialize(property.PropertyType, JsonOptions));
            }
        }
        /// <summary>Writes the job's result on the agent: by default its type name and JSON.</summary>
        public virtual void SerializeResponse(Stream stream, object? result)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(result?.GetType().AssemblyQualifiedName ?? string.Empty);
            if (result != null)
                writer.Write(JsonSerializer.Serialize(result, result.GetType(), JsonOptions));
        }
        /// <summary>Reads the result that <see cref="SerializeResponse"/> wrote.</summary>
        public virtual object? DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            var typeName = reader.ReadString();
            if (typeName.Length == 0)
                return null;
            var type = Type.GetType(typeName, throwOnError: false) ?? throw new TypeLoadException($"The result type {typeName} is not available here.");
            return JsonSerializer.Deserialize(reader.ReadString(), type, JsonOptions);
        }

        protected void Log(MessageLevel level, string message) => this.log?.Invoke(level, message);

        private IEnumerable<PropertyInfo> GetSettableProperties() =>
            this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        internal void SetLogger(Action<MessageLevel, string> log) => this.log = log;
        internal void OnMessageLogged(MessageLevel level, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));
    }
}
