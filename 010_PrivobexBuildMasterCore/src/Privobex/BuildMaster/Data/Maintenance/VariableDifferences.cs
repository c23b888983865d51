using System.Collections.Generic;
using Privobex.BuildMaster.Infrastructure;

namespace Privobex.BuildMaster.Data.Maintenance
{
    /// <summary>
    /// What a submitted set of configuration variables changes against the stored ones: new names, stored rows whose
    /// value changed, and stored rows no longer given.
    /// </summary>
    public sealed class VariableDifferences
    {
        public IDictionary<string, VariableValueJsonModel> Added { get; } = new VariableDictionary();
        public IDictionary<Tables.Variables, VariableValueJsonModel> Updated { get; } = new Dictionary<Tables.Variables, VariableValueJsonModel>();
        public IList<Tables.Variables> Deleted { get; } = new List<Tables.Variables>();
    }
}
