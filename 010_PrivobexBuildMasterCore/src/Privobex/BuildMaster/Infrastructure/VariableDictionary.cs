using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>
    /// Variables by name, as a JSON object of name/value pairs; names compare ignoring case.
    /// </summary>
    public sealed class VariableDictionary : Dictionary<string, VariableValueJsonModel>
    {
        public VariableDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
