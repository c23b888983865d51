using System;
using System.Net.Http;

namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>
    /// What the hosting program gives the SDK: its HTTP client factory, from which <see cref="SDK.CreateHttpClient()"/>
    /// makes the clients that need no handler settings of their own.
    /// </summary>
    public static class BuildMasterSdkConfig
    {
        public static IHttpClientFactory HttpClientFactory { get; private set; }

        public static void Initialize(IHttpClientFactory httpClientFactory) => HttpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }
}
