using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// A domain's stored values in order, each with its display name.
    /// </summary>
    internal sealed class DomainValues
    {
        private readonly (string Value, string Name)[] values;

        public DomainValues(params (string Value, string Name)[] values) => this.values = values;

        public string[] GetValues() => this.values.Select(v => v.Value).ToArray();

        /// <summary>
        /// The display name of a stored value (case-insensitive); an unknown value is returned as it is.
        /// </summary>
        public string GetName(string value)
        {
            foreach (var v in this.values)
            {
                if (string.Equals(v.Value, value, StringComparison.OrdinalIgnoreCase))
                    return v.Name;
            }

            return value;
        }

        public bool Contains(string value) => this.values.Any(v => string.Equals(v.Value, value, StringComparison.OrdinalIgnoreCase));
    }
}
