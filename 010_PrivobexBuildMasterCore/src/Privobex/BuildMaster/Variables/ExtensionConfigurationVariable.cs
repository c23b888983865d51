using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// A configuration variable that a loaded extension declares (<see cref="ExtensionConfigurationVariableAttribute"/>),
    /// and the system variables that set it.
    /// </summary>
    public sealed class ExtensionConfigurationVariable
    {
        private ExtensionConfigurationVariable(string extensionName, ExtensionConfigurationVariableAttribute declaration)
        {
            this.ExtensionName = extensionName;
            this.Name = declaration.Name;
            this.DefaultValue = declaration.DefaultValue;
            this.Description = declaration.Description;
            this.Required = declaration.Required;
            this.SuggestionProvider = declaration.SuggestionProvider;
            this.Type = declaration.Type;
        }

        public string ExtensionName { get; }
        public string Name { get; }
        public string DefaultValue { get; }
        public string Description { get; }
        public bool Required { get; }
        public Type SuggestionProvider { get; }
        public Privobex.Extensibility.VariableFunctions.ExpectedValueDataType Type { get; }

        /// <summary>
        /// The variables the extension declares; those of every loaded extension when no name is given.
        /// </summary>
        public static IEnumerable<ExtensionConfigurationVariable> GetExtensionVariables(string extensionName = null)
        {
            return from e in ExtensionsManager.GetExtensions()
                   where e.Assembly != null && (extensionName == null || string.Equals(e.Name, extensionName, StringComparison.OrdinalIgnoreCase))
                   from a in e.Assembly.GetCustomAttributes<ExtensionConfigurationVariableAttribute>()
                   select new ExtensionConfigurationVariable(e.Name, a);
        }

        /// <summary>
        /// The variable of that name that a loaded extension declares; null when none does.
        /// </summary>
        public static ExtensionConfigurationVariable GetExtensionVariable(string name) =>
            GetExtensionVariables().FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        public static bool IsDefined(string name) => GetExtensionVariable(name) != null;

        /// <summary>
        /// The system variables of this name: global ones and those scoped to an environment or server role.
        /// </summary>
        public List<Data.Tables.Variables> GetConfigurationVariables() =>
            DB.Variables_GetVariables()
                .Where(v => string.Equals(v.Variable_Name, this.Name, StringComparison.OrdinalIgnoreCase)
                    && v.Application_Id == null && v.ApplicationGroup_Id == null && v.Server_Id == null && v.Deployable_Id == null)
                .ToList();
    }
}
