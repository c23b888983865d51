namespace Privobex.Extensibility.Operations
{
    /// <summary>
    /// Marks an operation whose script arguments are those of <typeparamref name="TTemplate"/> (the properties with a
    /// <see cref="ScriptAliasAttribute"/>) rather than its own.
    /// </summary>
    public interface ITemplateContainer<TTemplate>
    {
    }
}
