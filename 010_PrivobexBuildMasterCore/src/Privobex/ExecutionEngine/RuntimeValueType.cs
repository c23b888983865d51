namespace Privobex.ExecutionEngine;

/// <summary>
/// The three kinds of value a plan handles: $scalar (text), @vector (list) and %map.
/// </summary>
public enum RuntimeValueType
{
    Scalar,
    Vector,
    Map
}
