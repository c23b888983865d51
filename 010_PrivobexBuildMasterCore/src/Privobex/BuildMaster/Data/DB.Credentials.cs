/*
 * Credential storage calls, split into static DB wrappers that forward to Context.Default and
 * Context methods that each name one procedure. Single-row lookups read a row list and keep its
 * first entry. Create and update share one procedure, whose last argument carries comments. The
 * synchronous and asynchronous create paths fill that procedure's arguments differently, as noted
 * on each.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Forwards to the Context lookup, which yields the default value when no row comes back.
    /// </summary>
    public static Credentials_Extended Credentials_GetCredential(int? credentialId) => Context.Default.Credentials_GetCredential(credentialId);
    /// <summary>
    /// environmentId defaults to null, and the Context summary gives the preference between an
    /// application credential and a global one.
    /// </summary>
    public static Credentials_Extended Credentials_GetCredentialByName(string credentialName, int? applicationId, int? environmentId = null) => Context.Default.Credentials_GetCredentialByName(credentialName, applicationId, environmentId);
    /// <summary>
    /// Returns the full list with no filter arguments.
    /// </summary>
    public static List<Credentials_Extended> Credentials_GetCredentials() => Context.Default.Credentials_GetCredentials();
    /// <summary>
    /// Same procedure and result as the synchronous list, awaited.
    /// </summary>
    public static Task<List<Credentials_Extended>> Credentials_GetCredentialsAsync() => Context.Default.Credentials_GetCredentialsAsync();
    /// <summary>
    /// The static wrapper exists only for the synchronous path, which always sends null comments.
    /// </summary>
    public static int? Credentials_CreateOrUpdateCredential(string credentialName, int? environmentId, int? applicationId, string credentialType, string configurationXml, YNIndicator? allowFunctionAccess = null, int? credentialId = null)
        => Context.Default.Credentials_CreateOrUpdateCredential(credentialName, environmentId, applicationId, credentialType, configurationXml, allowFunctionAccess, credentialId);
    /// <summary>
    /// Forwards the id, which may be null, unchanged.
    /// </summary>
    public static void Credentials_DeleteCredential(int? credentialId) => Context.Default.Credentials_DeleteCredential(credentialId);

    partial class Context
    {
        /// <summary>
        /// Takes the first row of the result, or the default value when there is none.
        /// </summary>
        public Credentials_Extended Credentials_GetCredential(int? credentialId) => this.Rows<Credentials_Extended>("Credentials_GetCredential", credentialId).FirstOrDefault();
        /// <summary>The application's own credential of that name before a global one.</summary>
        public Credentials_Extended Credentials_GetCredentialByName(string credentialName, int? applicationId, int? environmentId = null)
            => this.Rows<Credentials_Extended>("Credentials_GetCredentialByName", credentialName, applicationId, environmentId).FirstOrDefault();
        /// <summary>
        /// Uses the same procedure as the async overload below, so both return the same rows.
        /// </summary>
        public List<Credentials_Extended> Credentials_GetCredentials() => this.Rows<Credentials_Extended>("Credentials_GetCredentials");
        /// <summary>
        /// Awaitable twin of Credentials_GetCredentials.
        /// </summary>
        public Task<List<Credentials_Extended>> Credentials_GetCredentialsAsync() => this.RowsAsync<Credentials_Extended>("Credentials_GetCredentials");

        /// <summary>A new credential when no id is given; returns its id. A name already used in the same application (or globally) is refused by the unique index.</summary>
        public int? Credentials_CreateOrUpdateCredential(string credentialName, int? environmentId, int? applicationId, string credentialType, string configurationXml, YNIndicator? allowFunctionAccess = null, int? credentialId = null)
            => this.Scalar<int?>("Credentials_CreateOrUpdateCredential", credentialName, environmentId, applicationId, credentialType, configurationXml, allowFunctionAccess, credentialId, null);
        /// <summary>
        /// Unlike the synchronous overload, this one sends null as the credential type and puts
        /// comments in the eighth, final slot. Its fourth parameter is comments, not a type, so a
        /// caller moving between the two overloads must not reuse the same argument list.
        /// </summary>
        public Task<int?> Credentials_CreateOrUpdateCredentialAsync(string credentialName, int? environment_Id, int? application_Id, string comments, string configuration_Xml, YNIndicator? allowFunctionAccess = null, int? credentialId = null)
            => this.ScalarAsync<int?>("Credentials_CreateOrUpdateCredential", credentialName, environment_Id, application_Id, null, configuration_Xml, allowFunctionAccess, credentialId, comments);

        /// <summary>
        /// Returns nothing, so a missing id gives no signal here.
        /// </summary>
        public void Credentials_DeleteCredential(int? credentialId) => this.Call("Credentials_DeleteCredential", credentialId);
    }
}
