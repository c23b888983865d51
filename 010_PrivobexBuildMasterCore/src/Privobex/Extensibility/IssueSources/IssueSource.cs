using System;
using System.Collections.Generic;

namespace Privobex.Extensibility.IssueSources
{
    /// <summary>
    /// Where the issues of applications come from (a stored issue source), reading through a secure resource of
    /// one of the <see cref="CompatibleResources"/>.
    /// </summary>
    public abstract class IssueSource
    {
        public virtual IReadOnlyCollection<Type> CompatibleResources => [];
    }
}
