namespace Privobex.Web.Handlers.Api
{
    /// <summary>A stored API key: its text and its persisted settings (<c>Privobex.Web.Handlers.ApiKey</c> XML).</summary>
    public interface IApiKeyData
    {
        string ApiKey_Text { get; }
        string ApiKey_Configuration { get; }
    }
}
