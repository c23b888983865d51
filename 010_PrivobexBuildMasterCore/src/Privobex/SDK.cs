using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex
{
    /// <summary>
    /// What extensions and pages ask of the server: HTTP clients that honour its proxy settings, its base URL,
    /// and the credentials and secure resources stored in its database.
    /// </summary>
    public static class SDK
    {
        public static string ProductName => "BuildMaster";
        /// <summary>
        /// The version of the server's core.
        /// </summary>
        public static Version ProductVersion => typeof(SDK).Assembly.GetName().Version;

        /// <summary>
        /// The URL users reach the server at, without a trailing slash (the System.BaseUrl setting).
        /// </summary>
        public static string BaseUrl => BuildMasterConfig.System.BaseUrl?.TrimEnd('/');

        public static HttpClient CreateHttpClient() => CreateHttpClient(null);
        public static HttpClient CreateHttpClient(HttpClientCreationOptions options)
        {
            if (BuildMaster.PlanExecuter.BuildMasterSdkConfig.HttpClientFactory is { } factory && BuildMasterConfig.Proxy.UseDefault && options?.IgnoreServerCertificateErrors != true)
            {
                var pooled = factory.CreateClient();
                pooled.DefaultRequestHeaders.UserAgent.ParseAdd("BuildMaster/" + typeof(SDK).Assembly.GetName().Version);
                return pooled;
            }

            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
            if (!BuildMasterConfig.Proxy.UseDefault)
            {
                handler.UseProxy = BuildMasterConfig.Proxy.Enabled;
                if (handler.UseProxy)
                {
                    handler.Proxy = new WebProxy
                    {
                        BypassProxyOnLocal = BuildMasterConfig.Proxy.BypassOnLocal,
                        BypassList = (BuildMasterConfig.Proxy.BypassUrls ?? []).Where(u => !string.IsNullOrEmpty(u)).ToArray(),
                        Address = new UriBuilder("http", BuildMasterConfig.Proxy.Host, BuildMasterConfig.Proxy.Port).Uri,
                        Credentials = string.IsNullOrEmpty(BuildMasterConfig.Proxy.UserName) ? null : new NetworkCredential(BuildMasterConfig.Proxy.UserName, BuildMasterConfig.Proxy.Password)
                    };
                }
            }

            if (options?.IgnoreServerCertificateErrors == true)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BuildMaster/" + typeof(SDK).Assembly.GetName().Version);
            return client;
        }

        /// <summary>
        /// The credentials usable in the context (the application's own and the global ones, and of those
        /// scoped to an environment only that environment's); every credential without a context.
        /// </summary>
        public static IEnumerable<SdkCredential> GetCredentials(ICredentialResolutionContext context = null)
        {
            return from c in DB.Credentials_GetCredentials()
                   where context == null
                      || ((c.Application_Id == null || c.Application_Id == context.ApplicationId)
                      && (context.EnvironmentId == null || c.Environment_Id == null || c.Environment_Id == context.EnvironmentId))
                   select new SdkCredential(c.Credential_Id, c.Credential_Name, c.Application_Id, c.Environment_Id, c.LegacyResourceCredentialType_Name, c.Configuration_Xml);
        }
        public static SdkCredential GetCredentialById(int credentialId)
        {
            var c = DB.Credentials_GetCredential(credentialId);
            return c == null ? null : new SdkCredential(c.Credential_Id, c.Credential_Name, c.Application_Id, c.Environment_Id, c.LegacyResourceCredentialType_Name, c.Configuration_Xml);
        }

        /// <summary>
        /// The secure resources usable in the context (the application's own and the global ones).
        /// </summary>
        public static IEnumerable<SdkSecureResource> GetSecureResources(IResourceResolutionContext context = null)
        {
            return from r in DB.SecureResources_GetSecureResources()
                   where context == null || r.Application_Id == null || r.Application_Id == context.ApplicationId
                   select new SdkSecureResource(r.SecureResource_Id, r.SecureResource_Name, r.Application_Id, r.Credential_Name, r.Configuration_Xml);
        }

        /// <summary>
        /// The secure resources that are package sources.
        /// </summary>
        public static IEnumerable<SdkResourceSource> GetPackageSources()
            => GetSecureResources().Where(r => r.InstanceType != null && typeof(Extensions.PackageSources.IPackageSource).IsAssignableFrom(r.InstanceType)).Select(r => new SdkResourceSource(r));
        /// <summary>
        /// The secure resources that are container (Docker) repositories.
        /// </summary>
        public static IEnumerable<SdkResourceSource> GetContainerSources()
            => GetSecureResources().Where(r => r.InstanceType != null && typeof(Extensions.SecureResources.DockerRepository).IsAssignableFrom(r.InstanceType)).Select(r => new SdkResourceSource(r));

        /// <summary>
        /// The servers that belong to the environment.
        /// </summary>
        public static IEnumerable<SdkServer> GetServersInEnvironment(int? environmentId)
        {
            return from s in DB.Environments_GetEnvironment(environmentId)?.Servers ?? []
                   select new SdkServer(s.Server_Id, s.Server_Name, s.Active_Indicator);
        }

        internal static string Qualify(string name, int? applicationId) => applicationId == null ? SecureCredentials.GlobalPrefix + name : name;

        internal static Type TryGetInstanceType<T>(string configurationXml) => Persistence.TryDeserializeFromPersistedObjectXml<T>(configurationXml, out var value, true) ? value.GetType() : null;
    }

    public sealed record SdkResourceSource(SdkSecureResource ResourceInfo)
    {
        /// <summary>For a container source, the full name of its repository (registry host included); otherwise null.</summary>
        public string RegistryPrefix => Persistence.TryDeserializeFromPersistedObjectXml<Extensions.SecureResources.DockerRepository>(this.ResourceInfo.Configuration, out var repository, true)
            ? repository.GetRepository(new CredentialResolutionContext(this.ResourceInfo.ApplicationId))
            : null;
    }

    public sealed record SdkServer(int Id, string Name, bool Active);

    public sealed class HttpClientCreationOptions
    {
        public bool IgnoreServerCertificateErrors { get; set; }
    }

    /// <summary>
    /// A stored credential as listed by <see cref="SDK.GetCredentials"/>; global ones are qualified with "global::".
    /// </summary>
    public sealed class SdkCredential
    {
        private readonly Lazy<Type> instanceType;

        public SdkCredential(int id, string name, int? applicationId, int? environmentId, string legacyResourceCredentialTypeName, string configuration)
        {
            this.Id = id;
            this.Name = name;
            this.ApplicationId = applicationId;
            this.EnvironmentId = environmentId;
            this.LegacyResourceCredentialTypeName = legacyResourceCredentialTypeName;
            this.Configuration = configuration;
            this.instanceType = new Lazy<Type>(() => SDK.TryGetInstanceType<SecureCredentials>(configuration));
        }

        public int Id { get; }
        public string Name { get; }
        public string QualifiedName => SDK.Qualify(this.Name, this.ApplicationId);
        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
        public string LegacyResourceCredentialTypeName { get; }
        public string Configuration { get; }
        /// <summary>
        /// The class of the stored credentials; null when the XML names no loaded class.
        /// </summary>
        public Type InstanceType => this.instanceType.Value;
    }

    /// <summary>
    /// A stored secure resource as listed by <see cref="SDK.GetSecureResources"/>; global ones are qualified with "global::".
    /// </summary>
    public sealed class SdkSecureResource
    {
        private readonly Lazy<Type> instanceType;

        public SdkSecureResource(int id, string name, int? applicationId, string credentialName, string configuration)
        {
            this.Id = id;
            this.Name = name;
            this.ApplicationId = applicationId;
            this.CredentialName = credentialName;
            this.Configuration = configuration;
            this.instanceType = new Lazy<Type>(() => SDK.TryGetInstanceType<SecureResource>(configuration));
        }

        public int Id { get; }
        public string Name { get; }
        public string QualifiedName => SDK.Qualify(this.Name, this.ApplicationId);
        public int? ApplicationId { get; }
        public string CredentialName { get; }
        public string Configuration { get; }
        public Type InstanceType => this.instanceType.Value;
    }
}
