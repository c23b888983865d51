// Stands in for the git engine LilGit's object model (see GitRepository.cs): ids, commits, trees and blobs, read
// through LibGit2Sharp.
using System;
using System.Collections.Generic;
using System.Linq;
using LibGit2Sharp;

namespace LilGit;

/// <summary>A SHA-1 object id; the default value is the empty id that names no object.</summary>
public readonly struct GitSha1ObjectId : IEquatable<GitSha1ObjectId>
{
    private readonly string? hex;

    private GitSha1ObjectId(string hex) => this.hex = hex;

    public bool IsEmpty => this.hex is null;

    public static GitSha1ObjectId Parse(string text) => TryParse(text, out var id) ? id : throw new FormatException($"\"{text}\" is not a SHA-1 object id.");
    public static bool TryParse(string? text, out GitSha1ObjectId id)
    {
        id = default;
        if (text is null || text.Length != 40 || !text.All(Uri.IsHexDigit))
            return false;

        id = new GitSha1ObjectId(text.ToLowerInvariant());
        return true;
    }

    public bool Equals(GitSha1ObjectId other) => this.hex == other.hex;
    public override bool Equals(object? obj) => obj is GitSha1ObjectId other && this.Equals(other);
    public override int GetHashCode() => this.hex?.GetHashCode() ?? 0;
    public override string ToString() => this.hex ?? new string('0', 40);

    public static bool operator ==(GitSha1ObjectId a, GitSha1ObjectId b) => a.Equals(b);
    public static bool operator !=(GitSha1ObjectId a, GitSha1ObjectId b) => !a.Equals(b);
}

/// <summary>Git's file modes; Directory is a bit of the git link (submodule) mode as well.</summary>
[Flags]
public enum GitFileMode
{
    Directory = 0x4000,
    Regular = 0x81A4,
    Executable = 0x81ED,
    SymbolicLink = 0xA000,
    GitLink = 0xE000
}

public abstract class GitObject
{
    private protected GitObject(ObjectId id) => this.Id = GitSha1ObjectId.Parse(id.Sha);

    public GitSha1ObjectId Id { get; }
}

public sealed record GitSignature(string Name, string EmailAddress, DateTimeOffset Timestamp);

public sealed class GitCommit : GitObject
{
    internal GitCommit(Commit commit) : base(commit.Id)
    {
        this.TreeId = GitSha1ObjectId.Parse(commit.Tree.Sha);
        this.Author = new GitSignature(commit.Author.Name, commit.Author.Email, commit.Author.When);
        this.Message = commit.Message;
    }

    public GitSha1ObjectId TreeId { get; }
    public GitSignature Author { get; }
    public string Message { get; }
}

public sealed class GitTreeEntry
{
    internal GitTreeEntry(TreeEntry entry)
    {
        this.Name = entry.Name;
        this.Target = GitSha1ObjectId.Parse(entry.Target.Sha);
        this.FileMode = (GitFileMode)(int)entry.Mode;
    }

    public string Name { get; }
    public GitSha1ObjectId Target { get; }
    public GitFileMode FileMode { get; }
}

public sealed class GitTree : GitObject
{
    internal GitTree(Tree tree) : base(tree.Id) => this.Entries = tree.Select(e => new GitTreeEntry(e)).ToList();

    public IReadOnlyList<GitTreeEntry> Entries { get; }
}

public sealed class GitBlob : GitObject
{
    internal GitBlob(Blob blob) : base(blob.Id)
    {
        using var stream = blob.GetContentStream();
        using var buffer = new System.IO.MemoryStream();
        stream.CopyTo(buffer);
        this.Content = buffer.ToArray();
    }

    public ReadOnlyMemory<byte> Content { get; }
}
