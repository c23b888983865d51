/*
 * Carries an API key row and exposes it to the web API handlers through the IApiKeyData interface
 * it implements.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ApiKeys".</summary>
    public sealed partial class ApiKeys : Privobex.Web.Handlers.Api.IApiKeyData
    {
        public int ApiKey_Id { get; set; }
        public string ApiKey_Text { get; set; }
        public string ApiKey_Description { get; set; }
        public string ApiKey_Configuration { get; set; }
    }
}
