using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>
    /// What a product agent has installed: the digest of its program files (as <see cref="AgentUpdatePackage.ContentDigest"/>
    /// computes it), the files themselves and its extensions.
    /// </summary>
    public sealed class HostedAgentStatus
    {
        public HostedAgentStatus(string? contentDigest, IEnumerable<string> assemblies, IEnumerable<AgentExtensionInfo> extensions)
        {
            this.ContentDigest = contentDigest;
            this.Assemblies = assemblies.ToList();
            this.Extensions = extensions.ToList();
        }

        public string? ContentDigest { get; }
        public IReadOnlyList<string> Assemblies { get; }
        public IReadOnlyList<AgentExtensionInfo> Extensions { get; }

        /// <summary>The status of the agent installed in <paramref name="rootPath"/>; its extensions are in the Extensions folder there.</summary>
        public static HostedAgentStatus FromDirectory(string rootPath)
        {
            // A missing directory gives an empty status: no digest, no files and no extensions.
            if (!Directory.Exists(rootPath))
                return new HostedAgentStatus(null, [], []);

            var extensionsPath = Path.Combine(rootPath, "Extensions");
            // Files under Extensions/ are left out of the program files, so extensions never
            // change the digest. The relative paths use '/' separators.
            var files = AgentUpdatePackage.GetRelativeFiles(rootPath)
                .Where(f => !f.StartsWith("Extensions/", StringComparison.Ordinal))
                .ToList();
            // Only the files directly in the Extensions folder are listed; subfolders are not.
            var extensions = Directory.Exists(extensionsPath)
                ? new DirectoryInfo(extensionsPath).GetFiles().Select(f => new AgentExtensionInfo(f.Name, f.Length, f.LastWriteTimeUtc))
                : [];

            // With no program files the digest is null rather than the digest of an empty set.
            // Each file is opened only through its factory.
            var digest = files.Count == 0 ? null : AgentUpdatePackage.ComputeDigest(files.Select(f => (f, (Func<Stream>)(() => File.OpenRead(Path.Combine(rootPath, f))))));
            return new HostedAgentStatus(digest, files, extensions);
        }

        /// <summary>
        /// The field order must match Read: digest, file count and names, then extension count and
        /// (name, size, ticks) for each.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            // A null digest is written as an empty string, and Read turns an empty string back
            // into null.
            writer.Write(this.ContentDigest ?? string.Empty);
            writer.Write(this.Assemblies.Count);
            foreach (var a in this.Assemblies)
                writer.Write(a);
            writer.Write(this.Extensions.Count);
            foreach (var e in this.Extensions)
            {
                writer.Write(e.Name);
                writer.Write(e.Size);
                // UTC ticks; Read rebuilds the time with DateTimeKind.Utc.
                writer.Write(e.ModifiedTime.Ticks);
            }
        }
        internal static HostedAgentStatus Read(BinaryReader reader)
        {
            var digest = reader.ReadString();
            // A negative count makes the array allocation throw.
            var assemblies = new string[reader.ReadInt32()];
            for (int i = 0; i < assemblies.Length; i++)
                assemblies[i] = reader.ReadString();
            var extensions = new AgentExtensionInfo[reader.ReadInt32()];
            for (int i = 0; i < extensions.Length; i++)
                extensions[i] = new AgentExtensionInfo(reader.ReadString(), reader.ReadInt64(), new DateTime(reader.ReadInt64(), DateTimeKind.Utc));
            return new HostedAgentStatus(digest == string.Empty ? null : digest, assemblies, extensions);
        }
    }
}
