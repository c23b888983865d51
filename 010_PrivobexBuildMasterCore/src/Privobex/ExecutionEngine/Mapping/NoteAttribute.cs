using System;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// A usage note shown in the reference of an operation or function.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class NoteAttribute(string text) : Attribute
{
    public string Text { get; } = text;
    /// <summary>
    /// What the note is headed with in the reference; "Note" when none is given.
    /// </summary>
    public string Heading { get; set; }
}
