/*
 * Reads one property of a stored credential for OtterScript, found by a case-insensitive property
 * name. The credential is looked up by name in the context's application (or project) and
 * environment. A name with the global prefix has the prefix cut off and is looked up with no
 * application. The stored XML is deserialized, the property is read through reflection, and an
 * encrypted property is refused unless the credential row allows function access. A SecureString
 * value is passed through AH.Unprotect before it is returned.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.VariableFunctions
{
    /// <summary>
    /// A property of the credentials of that name in context; an encrypted one only where the credentials allow
    /// encrypted properties to be accessed in OtterScript.
    /// </summary>
    [ScriptAlias("CredentialProperty")]
    [Description("A property of a credential; encrypted properties only when the credential allows them to be accessed in OtterScript.")]
    public sealed class CredentialPropertyVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0)]
        [Description("The name of the credential (global::name for a global one).")]
        public string CredentialName { get; set; }
        [VariableFunctionParameter(1)]
        [Description("The name of the property, e.g. UserName.")]
        public string PropertyName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var name = this.CredentialName ?? string.Empty;
            // The application falls back to the context's project id when the BuildMaster context
            // has none or is some other context; both are null without a context.
            int? applicationId = (context as IBuildMasterContext)?.ApplicationId ?? context?.ProjectId;
            if (name.StartsWith(SecureCredentials.GlobalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the text after the prefix is the stored name, and clearing the application
                // makes the lookup global.
                name = name[SecureCredentials.GlobalPrefix.Length..];
                applicationId = null;
            }

            var row = DB.Credentials_GetCredentialByName(name, applicationId, context?.EnvironmentId)
                ?? throw new InvalidOperationException($"Credentials \"{this.CredentialName}\" were not found.");
            if (!Persistence.TryDeserializeFromPersistedObjectXml<SecureCredentials>(row.Configuration_Xml, out var credentials, true))
                throw new InvalidOperationException($"Credentials \"{this.CredentialName}\" could not be read.");

            // Matching ignores case, so "username" finds UserName; the first such public instance
            // property wins.
            var property = credentials.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => string.Equals(p.Name, this.PropertyName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Credentials \"{this.CredentialName}\" have no property {this.PropertyName}.");

            var value = property.GetValue(credentials);
            // Either sign is enough, so a plain string marked Encrypted by its Persistent
            // attribute is guarded as a SecureString is.
            var encrypted = value is SecureString || property.GetCustomAttribute<PersistentAttribute>()?.Encrypted == true;
            if (encrypted && !(bool)row.AllowFunctionAccess_Indicator)
                throw new InvalidOperationException($"{property.Name} of credentials \"{this.CredentialName}\" is encrypted, and the credentials do not allow encrypted properties to be accessed in OtterScript.");

            // Values that are not SecureStrings are returned as they are, including null.
            return value is SecureString secure ? AH.Unprotect(secure) : value;
        }
    }
}
