namespace Privobex.Data;

/// <summary>
/// A routine argument; routines are called positionally, the name is for reading only.
/// </summary>
public sealed record GenericDbParameter(string Name, object Value);
