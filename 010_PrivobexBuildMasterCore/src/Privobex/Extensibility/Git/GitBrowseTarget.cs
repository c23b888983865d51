namespace Privobex.Extensibility.Git
{
    public enum GitBrowseTargetType
    {
        Branch,
        Tag,
        Commit
    }

    /// <summary>
    /// A point to browse a repository at: a branch, a tag, or a commit (by its hash).
    /// </summary>
    public readonly struct GitBrowseTarget
    {
        public GitBrowseTarget(GitBrowseTargetType type, string value)
        {
            this.Type = type;
            this.Value = value;
        }

        public GitBrowseTargetType Type { get; }
        public string Value { get; }

        public override string ToString() => this.Type + ": " + this.Value;
    }
}
