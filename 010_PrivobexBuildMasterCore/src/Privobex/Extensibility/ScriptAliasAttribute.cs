using System;
using System.Linq;
using System.Reflection;

namespace Privobex.Extensibility
{
    /// <summary>
    /// A name by which OtterScript refers to the component or property it marks; a member may carry several,
    /// the obsolete ones kept only so that older scripts still resolve.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public sealed class ScriptAliasAttribute : Attribute
    {
        public ScriptAliasAttribute(string alias) => this.Alias = alias;

        public string Alias { get; }
        public bool Obsolete { get; set; }

        /// <summary>
        /// The first alias that is not obsolete, else the first one; null when the member has none.
        /// </summary>
        public static ScriptAliasAttribute GetPreferredScriptAlias(MemberInfo member)
        {
            var aliases = member?.GetCustomAttributes<ScriptAliasAttribute>().ToList();
            return aliases?.FirstOrDefault(a => !a.Obsolete) ?? aliases?.FirstOrDefault();
        }
    }
}
