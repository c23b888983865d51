using System;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// Marks an operation property that is read back into a variable ("Name =&gt; $variable").
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OutputAttribute : Attribute
{
}
