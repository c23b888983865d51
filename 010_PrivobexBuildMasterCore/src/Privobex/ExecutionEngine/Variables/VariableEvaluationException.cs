using System;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A value could not be evaluated: an unknown variable or function, or a result of the wrong type.
/// </summary>
public sealed class VariableEvaluationException(string message) : Exception(message)
{
}
