using System;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// A script example shown in the reference of an operation or function.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ExampleAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}
