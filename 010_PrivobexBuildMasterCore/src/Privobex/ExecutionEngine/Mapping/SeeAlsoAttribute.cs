using System;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// Links the reference of an operation, function or argument to that of another component.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class SeeAlsoAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}
