/*
 * Carries new assemblies and extension files for an agent, plus the names of extensions to delete,
 * and on execution hands them to SlimHostedProcessManager together with the agent's root path.
 * Each file is sent as a name, a tick count and a length-prefixed body. On receipt, small bodies
 * are kept in memory and large ones are spooled to temporary files. The command owns these body
 * streams: Serialize disposes each one after copying it, and Dispose releases any that remain.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.UpdateAgent)]
    internal sealed class UpdateAgentCommand : AgentCommand, IDisposable
    {
        public AgentType AgentType { get; internal set; }
        public UpdateFile[]? Assemblies { get; internal set; }
        public UpdateFile[]? Extensions { get; internal set; }
        public string? InstanceId { get; internal set; }
        /// <summary>The names of extension files to delete from the agent.</summary>
        public string[]? DeleteExtensions { get; internal set; }

        public override Task ExecuteAsync()
        {
            // The root path is looked up by AgentType alone, and it is null when there is no
            // connection or no environment.
            SlimHostedProcessManager.Instance.InstallAgentUpdate(this, this.Connection?.MetaAgentEnvironment?.GetAgentRootPath(this.AgentType));
            return Util.CompletedTask;
        }

        /// <summary>
        /// Releases every remaining file body, including the temporary files created by ReadFiles,
        /// which delete themselves when closed.
        /// </summary>
        public void Dispose()
        {
            if (this.Assemblies != null)
            {
                foreach (var a in this.Assemblies)
                    a?.Data?.Dispose();
            }
            if (this.Extensions != null)
            {
                foreach (var e in this.Extensions)
                    e?.Data?.Dispose();
            }
        }

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, new System.Text.UTF8Encoding(false), true);
            writer.Write((byte)this.AgentType);
            WriteFiles(writer, this.Assemblies);
            WriteFiles(writer, this.Extensions);
            writer.Write(InstanceId ?? string.Empty);
            // The deletion list is written as a count followed by each name; a null list is
            // written as count 0.
            writer.Write(this.DeleteExtensions?.Length ?? 0);
            foreach (var name in this.DeleteExtensions ?? [])
                writer.Write(name);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            this.AgentType = (AgentType)reader.ReadByte();
            this.Assemblies = ReadFiles(reader);
            this.Extensions = ReadFiles(reader);
            if (stream.Position < stream.Length)
            {
                // potentially null from previous versions
                this.InstanceId = reader.ReadString();
                if (this.InstanceId == string.Empty)
                    this.InstanceId = null;
            }
            // If the sender omitted the deletion list, DeleteExtensions stays null; a count of 0
            // gives an empty array.
            if (stream.Position < stream.Length)
            {
                this.DeleteExtensions = new string[reader.ReadInt32()];
                for (int i = 0; i < this.DeleteExtensions.Length; i++)
                    this.DeleteExtensions[i] = reader.ReadString();
            }
        }
        private static void WriteFiles(BinaryWriter writer, UpdateFile[]? files)
        {
            if (files == null)
            {
                writer.Write(0);
                return;
            }

            writer.Write(files.Length);
            foreach (var file in files)
            {
                writer.Write(file.Name);
                // Only Ticks is stored, so DateTimeKind is lost, and ReadFiles marks every time as
                // UTC.
                writer.Write(file.LastWriteTime.Ticks);
                if (file.Data != null)
                {
                    // The length prefix is the stream's full Length cast to int, but CopyTo sends
                    // only from the current position onward. The two agree only when Data is at
                    // position 0.
                    writer.Write((int)file.Data.Length);
                    file.Data.CopyTo(writer.BaseStream);
                    // Each body is disposed as soon as it is sent, so a command can be serialized
                    // only once.
                    file.Data.Dispose();
                }
                else
                {
                    // A missing body is sent as length 0 and read back as an empty MemoryStream,
                    // not as null.
                    writer.Write(0);
                }
            }
        }
        private static UpdateFile[] ReadFiles(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var files = new UpdateFile[count];
            for (int i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var lastWriteTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                int dataSize = reader.ReadInt32();
                files[i] = new UpdateFile(name, lastWriteTime, CreateTempStream(dataSize, reader));
            }
            return files;
        }
        /// <summary>
        /// Bodies of up to 64 KiB are read into memory. Larger ones are copied in 64 KiB chunks to
        /// a temporary file opened with DeleteOnClose, so disposing the returned stream removes the
        /// file. For size 150000, the loop reads 65536, 65536, then 18928 bytes. If a read returns
        /// nothing, EndOfStreamException is thrown and the partly written file is disposed, which
        /// deletes it.
        /// </summary>
        private static Stream CreateTempStream(int size, BinaryReader reader)
        {
            if (size <= 65536)
            {
                return new MemoryStream(reader.ReadBytes(size), false);
            }
            else
            {
                var stream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Delete, 4096, FileOptions.DeleteOnClose);
                try
                {
                    int totalRead = 0;
                    byte[] buffer = new byte[65536];
                    
                    while (totalRead < size)
                    {
                        int read = reader.Read(buffer, 0, Math.Min(buffer.Length, size - totalRead));
                        if (read <= 0)
                            throw new EndOfStreamException();
                        stream.Write(buffer, 0, read);
                        totalRead += read;
                    }

                    stream.Position = 0;
                    return stream;
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
        }

        public sealed class UpdateFile
        {
            internal UpdateFile(string name, DateTime lastWriteTime, Stream data)
            {
                this.Name = name;
                this.LastWriteTime = lastWriteTime;
                this.Data = data;
            }

            public string Name { get; }
            public DateTime LastWriteTime { get; }
            public Stream? Data { get; }
        }
    }
}
