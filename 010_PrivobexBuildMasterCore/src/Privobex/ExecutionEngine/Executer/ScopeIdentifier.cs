namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// The path of a log scope: each scope is named within its parent.
/// </summary>
public sealed class ScopeIdentifier
{
    private ScopeIdentifier(ScopeIdentifier parent, string localName)
    {
        this.Parent = parent;
        this.LocalName = localName;
    }

    public static ScopeIdentifier Root { get; } = new(null, string.Empty);

    public ScopeIdentifier Parent { get; }
    public string LocalName { get; }

    public ScopeIdentifier Push(string localName) => new(this, localName ?? string.Empty);
}
