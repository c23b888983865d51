using System.Collections.Generic;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// The latest commit a repository monitor saw on a branch; a build is triggered when it no longer equals the
    /// stored one.
    /// </summary>
    public abstract class RepositoryCommit
    {
        public abstract string GetFriendlyDescription();
        /// <summary>
        /// The variables a build triggered by this commit gets (its hash, author...); null for none.
        /// </summary>
        public virtual IReadOnlyDictionary<RuntimeVariableName, RuntimeValue> GetRuntimeVariables() => null;

        public abstract override bool Equals(object obj);
        public abstract override int GetHashCode();
    }
}
