using System;
using System.Collections.Generic;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.Extensibility.IssueSources
{
    /// <summary>
    /// Where the issues of applications come from (a stored issue source), reading through a secure resource of
    /// one of the <see cref="CompatibleResources"/>.
    /// </summary>
    public abstract class IssueSource
    {
        public virtual IReadOnlyCollection<Type> CompatibleResources => [];
        /// <summary>The qualified name of the secure resource it reads through; null for none.</summary>
        [Persistent]
        public string ResourceName { get; set; }

        public abstract RichDescription GetDescription();
    }
}
