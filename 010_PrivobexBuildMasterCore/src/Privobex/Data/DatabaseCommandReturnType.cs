namespace Privobex.Data;

/// <summary>
/// How a routine is called and what its result is read as.
/// </summary>
public enum DatabaseCommandReturnType
{
    /// <summary>A procedure, run with CALL; nothing is read.</summary>
    NonQuery,
    /// <summary>A function returning one value.</summary>
    Scalar,
    /// <summary>A function returning rows.</summary>
    DataReader,
    /// <summary>A function returning several result sets, as refcursors (or one set of rows).</summary>
    ReaderSet
}
