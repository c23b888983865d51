using System;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// A category that the reference pages group a component under.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class TagAttribute(string tag) : Attribute
{
    public string Tag { get; } = tag;
}
