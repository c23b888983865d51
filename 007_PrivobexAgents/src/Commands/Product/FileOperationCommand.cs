using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.IO;

#nullable enable

namespace Privobex.Agents.Commands.Product
{
    /// <summary>
    /// Works with a file or directory on the agent's machine: lists a directory, creates or deletes a directory, tells
    /// whether a file exists, reads, writes or deletes a file.
    /// </summary>
    [AgentCommand(MessageTypeCodes.FileOperation)]
    internal sealed class FileOperationCommand : AgentCommand<object?>
    {
        public enum FileOperation : byte
        {
            List,
            CreateDirectory,
            DeleteDirectory,
            FileExists,
            ReadFileBytes,
            WriteFile,
            DeleteFile
        }

        public FileOperation Operation { get; set; }
        public string Path { get; set; } = string.Empty;
        /// <summary>The contents that <see cref="FileOperation.WriteFile"/> writes.</summary>
        public byte[]? Data { get; set; }

        public override async Task<object?> GetResponseAsync()
        {
            switch (this.Operation)
            {
                case FileOperation.List:
                    return new DirectoryInfo(this.Path).EnumerateFileSystemInfos()
                        .Select(e => e is FileInfo f ? (SlimFileSystemInfo)new SlimFileInfo(f.FullName, f.Length, f.LastWriteTimeUtc) : new SlimDirectoryInfo(e.FullName))
                        .ToList();
                case FileOperation.CreateDirectory:
                    Directory.CreateDirectory(this.Path);
                    return null;
                case FileOperation.DeleteDirectory:
                    if (Directory.Exists(this.Path))
                        Directory.Delete(this.Path, true);
                    return null;
                case FileOperation.FileExists:
                    return File.Exists(this.Path);
                case FileOperation.ReadFileBytes:
                    return await File.ReadAllBytesAsync(this.Path).ConfigureAwait(false);
                case FileOperation.WriteFile:
                    await File.WriteAllBytesAsync(this.Path, this.Data ?? []).ConfigureAwait(false);
                    return null;
                case FileOperation.DeleteFile:
                    File.Delete(this.Path);
                    return null;
                default:
                    throw new NotSupportedException($"Unknown file operation {this.Operation}.");
            }
        }

        public override void SerializeResponse(Stream stream, object? result)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            switch (result)
            {
                case List<SlimFileSystemInfo> entries:
                    writer.Write(entries.Count);
                    foreach (var e in entries)
                    {
                        writer.Write(e is SlimFileInfo);
                        writer.Write(e.FullName);
                        if (e is SlimFileInfo f)
                        {
                            writer.Write(f.Size);
                            writer.Write(f.LastWriteTimeUtc.Ticks);
                        }
                    }
                    break;
                case bool exists:
                    writer.Write(exists);
                    break;
                case byte[] bytes:
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                    break;
            }
        }
        public override object? DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            switch (this.Operation)
            {
                case FileOperation.List:
                    var entries = new List<SlimFileSystemInfo>();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        bool isFile = reader.ReadBoolean();
                        var name = reader.ReadString();
                        entries.Add(isFile ? new SlimFileInfo(name, reader.ReadInt64(), new DateTime(reader.ReadInt64(), DateTimeKind.Utc)) : new SlimDirectoryInfo(name));
                    }
                    return entries;
                case FileOperation.FileExists:
                    return reader.ReadBoolean();
                case FileOperation.ReadFileBytes:
                    return reader.ReadBytes(reader.ReadInt32());
                default:
                    return null;
            }
        }

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write((byte)this.Operation);
            writer.Write(this.Path);
            writer.Write(this.Data?.Length ?? -1);
            if (this.Data != null)
                writer.Write(this.Data);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            this.Operation = (FileOperation)reader.ReadByte();
            this.Path = reader.ReadString();
            int length = reader.ReadInt32();
            this.Data = length < 0 ? null : reader.ReadBytes(length);
        }
    }
}
