/*
 * Reads, creates, changes and deletes API keys, and keeps a log of the requests made with them.
 * The static DB methods forward to Context.Default, and each Context method passes its arguments
 * in order to the stored procedure of its name through Rows, Scalar, Call or CallAsync. Lookups of
 * a single key or log entry read a row list and take its first element, so a missing row yields
 * null rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static ApiKeys ApiKeys_GetApiKey(int ApiKey_Id) => Context.Default.ApiKeys_GetApiKey(ApiKey_Id);
    public static ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text) => Context.Default.ApiKeys_GetApiKeyByName(ApiKey_Text);
    public static void ApiKeys_DeleteApiKey(int ApiKey_Id) => Context.Default.ApiKeys_DeleteApiKey(ApiKey_Id);
    public static int ApiKeys_CreateOrUpdateApiKey(int? ApiKey_Id, string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration)
        => Context.Default.ApiKeys_CreateOrUpdateApiKey(ApiKey_Id, ApiKey_Text, ApiKey_Description, ApiKey_Configuration);
    public static List<ApiKeyAccessLogs_Extended> ApiKeys_GetAccessLogs(int? ApiKey_Id, int? Max_Count) => Context.Default.ApiKeys_GetAccessLogs(ApiKey_Id, Max_Count);
    public static ApiKeyAccessLogs_Extended ApiKeys_GetAccessLog(int ApiKeyAccessLog_Id) => Context.Default.ApiKeys_GetAccessLog(ApiKeyAccessLog_Id);
    public static Task ApiKeys_LogRequestAsync(string ApiKey_Text, DateTime Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, byte[] Request_Body, byte[] Response_Body)
        => Context.Default.ApiKeys_LogRequestAsync(ApiKey_Text, Request_Date, Request_Url, Request_Method, Request_Ip_Address, Response_StatusCode, Request_Body, Response_Body);

    partial class Context
    {
        /// <summary>
        /// Every stored key in one list, read through Rows with no filter argument.
        /// </summary>
        public List<ApiKeys> ApiKeys_GetApiKeys() => this.Rows<ApiKeys>("ApiKeys_GetApiKeys");
        /// <summary>
        /// FirstOrDefault on the row list returns null when no key has that id, so callers check
        /// for null rather than catch an error.
        /// </summary>
        public ApiKeys ApiKeys_GetApiKey(int ApiKey_Id) => this.Rows<ApiKeys>("ApiKeys_GetApiKey", ApiKey_Id).FirstOrDefault();

        /// <summary>The key whose text a request presents; null when there is none.</summary>
        public ApiKeys ApiKeys_GetApiKeyByName(string ApiKey_Text) => this.Rows<ApiKeys>("ApiKeys_GetApiKeyByName", ApiKey_Text).FirstOrDefault();
        public void ApiKeys_DeleteApiKey(int ApiKey_Id) => this.Call("ApiKeys_DeleteApiKey", ApiKey_Id);
        /// <summary>Creates a key (ApiKey_Id null) or changes one; the key's id.</summary>
        public int ApiKeys_CreateOrUpdateApiKey(int? ApiKey_Id, string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration)
            => this.Scalar<int>("ApiKeys_CreateOrUpdateApiKey", ApiKey_Id, ApiKey_Text, ApiKey_Description, ApiKey_Configuration);

        /// <summary>The latest requests first, of one key or of all; at most Max_Count (all when null).</summary>
        public List<ApiKeyAccessLogs_Extended> ApiKeys_GetAccessLogs(int? ApiKey_Id, int? Max_Count) => this.Rows<ApiKeyAccessLogs_Extended>("ApiKeys_GetAccessLogs", ApiKey_Id, Max_Count);
        /// <summary>
        /// One log entry by its id; like the key lookups, it returns null when the entry is
        /// missing.
        /// </summary>
        public ApiKeyAccessLogs_Extended ApiKeys_GetAccessLog(int ApiKeyAccessLog_Id) => this.Rows<ApiKeyAccessLogs_Extended>("ApiKeys_GetAccessLog", ApiKeyAccessLog_Id).FirstOrDefault();
        /// <summary>
        /// Writes one request to the log through CallAsync, so the caller awaits it. The key is
        /// given by its text, not its id, and the nullable status code is sent as given.
        /// </summary>
        public Task ApiKeys_LogRequestAsync(string ApiKey_Text, DateTime Request_Date, string Request_Url, string Request_Method, string Request_Ip_Address, int? Response_StatusCode, byte[] Request_Body, byte[] Response_Body)
            => this.CallAsync("ApiKeys_LogRequest", ApiKey_Text, Request_Date, Request_Url, Request_Method, Request_Ip_Address, Response_StatusCode, Request_Body, Response_Body);
    }
}
