using System;
using System.Reflection;

namespace Privobex.Extensibility
{
    /// <summary>
    /// The OtterScript namespace of the components of an assembly, or of one component.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ScriptNamespaceAttribute : Attribute
    {
        public ScriptNamespaceAttribute(string @namespace, bool preferUnqualified = false)
        {
            this.Namespace = @namespace;
            this.PreferUnqualified = preferUnqualified;
        }

        public string Namespace { get; }
        /// <summary>
        /// Scripts may name the components without the namespace.
        /// </summary>
        public bool PreferUnqualified { get; }

        /// <summary>
        /// The namespace set on the type, else on its assembly, else the assembly's name; with
        /// <paramref name="explicitOnly"/> null when neither the type nor its assembly sets one.
        /// </summary>
        public static string GetScriptNamespace(Type type, bool explicitOnly = false)
        {
            if (type == null)
                return null;

            var attribute = type.GetCustomAttribute<ScriptNamespaceAttribute>() ?? type.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>();
            return attribute?.Namespace ?? (explicitOnly ? null : type.Assembly.GetName().Name);
        }
    }
}
