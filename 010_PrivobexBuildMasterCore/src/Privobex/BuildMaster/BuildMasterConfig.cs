using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster;

/// <summary>
/// The server's settings, kept as text in the database's configuration table under
/// "Section.Name" keys, read through Configuration_GetValue and cached until
/// <see cref="InvalidateCache"/> (when service and web application share this process). A missing value gives the setting's default.
/// </summary>
public static class BuildMasterConfig
{
    private static readonly ConcurrentDictionary<string, string> cache = new(StringComparer.OrdinalIgnoreCase);

    public static void InvalidateCache() => cache.Clear();

    // a process that runs only the service or only the web application misses the other's changes, so it reads each time
    private static string GetText(string key) => RestartMan.SingleProcessMode ? cache.GetOrAdd(key, k => DB.Configuration_GetValue(k)?.Value_Text) : DB.Configuration_GetValue(key)?.Value_Text;

    private static void SetText(string key, string value)
    {
        DB.Configuration_SetValue(key, value);
        cache[key] = value;
    }

    private static T Get<T>(string section, T defaultValue, [CallerMemberName] string name = null)
    {
        var text = GetText(section + "." + name);
        if (string.IsNullOrEmpty(text))
            return defaultValue;

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(string))
            return (T)(object)text;
        if (type == typeof(string[]))
            return (T)(object)text.Split('\n');
        if (type.IsEnum)
            return Enum.TryParse(type, text, true, out var e) ? (T)e : defaultValue;
        if (type == typeof(DateTime))
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? (T)(object)d : defaultValue;
        try
        {
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }

    private static void Set<T>(string section, T value, [CallerMemberName] string name = null)
    {
        string text = value switch
        {
            null => null,
            string[] a => string.Join("\n", a),
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
        SetText(section + "." + name, text);
    }

    public static class Agents
    {
        public static bool EnforceServerRestrictions { get => Get(nameof(Agents), false); set => Set(nameof(Agents), value); }
        public static string ListenerCertificateThumbprint { get => Get<string>(nameof(Agents), null); set => Set(nameof(Agents), value); }
        public static bool ListenerEnabled { get => Get(nameof(Agents), false); set => Set(nameof(Agents), value); }
        public static int ListenerPort { get => Get(nameof(Agents), 46336); set => Set(nameof(Agents), value); }
        /// <summary>Minutes a PowerShell agent scan may take.</summary>
        public static int PowerShellScanTimeout { get => Get(nameof(Agents), 10); set => Set(nameof(Agents), value); }
        /// <summary>Comma-separated names of servers whose agent needs an upgrade.</summary>
        public static string UpgradeAdvisoryServers { get => Get<string>(nameof(Agents), null); set => Set(nameof(Agents), value); }

        /// <summary>
        /// Identifies this installation to its agents; made and saved the first time it is read.
        /// </summary>
        public static string InstanceId
        {
            get
            {
                var id = Get<string>(nameof(Agents), null);
                if (string.IsNullOrEmpty(id))
                    InstanceId = id = Guid.NewGuid().ToString("N");
                return id;
            }
            set => Set(nameof(Agents), value);
        }

        public static void AddServerUpgradeAdvisory(string serverName)
        {
            var names = (UpgradeAdvisoryServers ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!names.Contains(serverName, StringComparer.OrdinalIgnoreCase))
                UpgradeAdvisoryServers = string.Join(",", names.Append(serverName));
        }
    }

    public static class Artifacts
    {
        public static string AssetSourceId { get => Get<string>(nameof(Artifacts), null); set => Set(nameof(Artifacts), value); }
        public static string BasePath { get => Get<string>(nameof(Artifacts), null); set => Set(nameof(Artifacts), value); }
        public static ArtifactStorageMode Mode { get => Get(nameof(Artifacts), ArtifactStorageMode.FileSystem); set => Set(nameof(Artifacts), value); }
    }

    public static class Diagnostics
    {
        /// <summary>1 when the user agreed, -1 when declined, 0 when not yet asked.</summary>
        public static int CeipEnabled { get => Get(nameof(Diagnostics), 0); set => Set(nameof(Diagnostics), value); }
        public static string DbVersion => Get<string>(nameof(Diagnostics), null);
        public static DateTime? LoupeEnabledUntil { get => Get<DateTime?>(nameof(Diagnostics), null); set => Set(nameof(Diagnostics), value); }
        public static int MinimumLogLevel { get => Get(nameof(Diagnostics), 0); set => Set(nameof(Diagnostics), value); }

        public static bool IsLoupeEnabled() => LoupeEnabledUntil > DateTime.UtcNow;
    }

    public static class Extensions
    {
        public static string BuiltInExtensionsPath { get => Get(nameof(Extensions), global::System.IO.Path.Combine(AppContext.BaseDirectory, "Extensions")); set => Set(nameof(Extensions), value); }
        public static string CommonCachePath { get => Get<string>(nameof(Extensions), null); set => Set(nameof(Extensions), value); }
        public static string ExtensionsPath { get => Get<string>(nameof(Extensions), null); set => Set(nameof(Extensions), value); }
        public static string UpdateFeedUrl { get => Get(nameof(Extensions), "https://proget.privobex.com/upack/Extensions/"); set => Set(nameof(Extensions), value); }
    }

    public static class InfrastructureSync
    {
        public static bool DryRun { get => Get(nameof(InfrastructureSync), false); set => Set(nameof(InfrastructureSync), value); }
        public static bool Enabled { get => Get(nameof(InfrastructureSync), false); set => Set(nameof(InfrastructureSync), value); }
        /// <summary>Seconds between synchronizations.</summary>
        public static int Frequency { get => Get(nameof(InfrastructureSync), 3600); set => Set(nameof(InfrastructureSync), value); }
        public static string SecureResourceName { get => Get<string>(nameof(InfrastructureSync), null); set => Set(nameof(InfrastructureSync), value); }
        public static bool ShowBanner { get => Get(nameof(InfrastructureSync), false); set => Set(nameof(InfrastructureSync), value); }
    }

    public static class Legacy
    {
        public static bool Deployables { get => Get(nameof(Legacy), false); set => Set(nameof(Legacy), value); }
    }

    public static class Licensing
    {
        public static string Key => Get<string>(nameof(Licensing), null);
        public static DateTime? KeyAddedDate => Get<DateTime?>(nameof(Licensing), null);
        public static string ActivationCode { get => Get<string>(nameof(Licensing), null); set => Set(nameof(Licensing), value); }

        /// <summary>Stores a license key and when it was added; checking it is the license code's job.</summary>
        public static void SetKey(string key)
        {
            Set(nameof(Licensing), key, nameof(Key));
            Set<DateTime?>(nameof(Licensing), DateTime.UtcNow, nameof(KeyAddedDate));
        }
    }

    public static class Onboarding
    {
        public static bool OnboardingComplete { get => Get(nameof(Onboarding), false); set => Set(nameof(Onboarding), value); }
        /// <summary>Set on an installation upgraded from before 2022: the highest application id it had.</summary>
        public static int? Pre2022ApplicationId { get => Get<int?>(nameof(Onboarding), null); set => Set(nameof(Onboarding), value); }
        public static bool ProGetAcknowledged { get => Get(nameof(Onboarding), false); set => Set(nameof(Onboarding), value); }
        public static bool RelTemplatesAcknowledged { get => Get(nameof(Onboarding), false); set => Set(nameof(Onboarding), value); }
    }

    public static class Proxy
    {
        public static bool BypassOnLocal { get => Get(nameof(Proxy), false); set => Set(nameof(Proxy), value); }
        public static string[] BypassUrls { get => Get<string[]>(nameof(Proxy), null); set => Set(nameof(Proxy), value); }
        public static bool Enabled { get => Get(nameof(Proxy), false); set => Set(nameof(Proxy), value); }
        public static string Host { get => Get<string>(nameof(Proxy), null); set => Set(nameof(Proxy), value); }
        public static string Password { get => Get<string>(nameof(Proxy), null); set => Set(nameof(Proxy), value); }
        public static int Port { get => Get(nameof(Proxy), 80); set => Set(nameof(Proxy), value); }
        /// <summary>Use the operating system's proxy settings instead of the ones here.</summary>
        public static bool UseDefault { get => Get(nameof(Proxy), false); set => Set(nameof(Proxy), value); }
        public static string UserName { get => Get<string>(nameof(Proxy), null); set => Set(nameof(Proxy), value); }

        /// <summary>
        /// Applies the saved settings to the process's default proxy, as the proxy page does on save.
        /// </summary>
        public static void ConfigureProxy()
        {
            if (Enabled && UseDefault)
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                return;
            }

            var proxy = Enabled
                ? new WebProxy
                {
                    BypassProxyOnLocal = BypassOnLocal,
                    BypassList = (BypassUrls ?? []).Where(u => !string.IsNullOrEmpty(u)).ToArray(),
                    Address = new UriBuilder("http", Host, Port).Uri,
                    Credentials = new NetworkCredential(UserName, Password)
                }
                : null;
            WebRequest.DefaultWebProxy = proxy;
            if (proxy is not null)
                HttpClient.DefaultProxy = proxy;
        }
    }

    public static class Retention
    {
        public static int KeepLastSystemExecutionCount { get => Get(nameof(Retention), 1000); set => Set(nameof(Retention), value); }
        public static bool VerboseLoggingEnabled { get => Get(nameof(Retention), false); set => Set(nameof(Retention), value); }
    }

    public static class Saml
    {
        public static string DisplayNameAttribute { get => Get(nameof(Saml), "Formatted"); set => Set(nameof(Saml), value); }
        public static string EmailAttribute { get => Get(nameof(Saml), "Email Address"); set => Set(nameof(Saml), value); }
        public static string GroupsAttribute { get => Get(nameof(Saml), "Groups"); set => Set(nameof(Saml), value); }
        public static string Issuer { get => Get<string>(nameof(Saml), null); set => Set(nameof(Saml), value); }
        public static bool MapGroups { get => Get(nameof(Saml), false); set => Set(nameof(Saml), value); }
        public static string SSOEndpoint { get => Get<string>(nameof(Saml), null); set => Set(nameof(Saml), value); }
        /// <summary>The identity provider's certificates, base64.</summary>
        public static string[] X509Certificates { get => Get<string[]>(nameof(Saml), []); set => Set(nameof(Saml), value); }
    }

    public static class Service
    {
        /// <summary>Seconds between event listener runs.</summary>
        public static int EventListenerThrottle { get => Get(nameof(Service), 10); set => Set(nameof(Service), value); }
        /// <summary>Seconds between cluster heartbeats.</summary>
        public static int FailoverHeartbeat { get => Get(nameof(Service), 30); set => Set(nameof(Service), value); }
        /// <summary>Minutes without a heartbeat after which a node counts as stale.</summary>
        public static int FailoverStaleTimer { get => Get(nameof(Service), 5); set => Set(nameof(Service), value); }
        public static bool HighAvailabilityMode { get => Get(nameof(Service), false); set => Set(nameof(Service), value); }
        public static string MessengerEndpoint { get => Get<string>(nameof(Service), null); set => Set(nameof(Service), value); }
        /// <summary>The key (base64, 32 bytes) that the web application and the service encrypt their messages with; made on first use.</summary>
        public static string MessengerEncryptionKey { get => Get<string>(nameof(Service), null); set => Set(nameof(Service), value); }
        public static string Name { get => Get<string>(nameof(Service), null); set => Set(nameof(Service), value); }
        public static int PlanExecuterThrottle { get => Get(nameof(Service), 5); set => Set(nameof(Service), value); }
        public static int PromotionRequirementVerifierThrottle { get => Get(nameof(Service), 60); set => Set(nameof(Service), value); }
        public static int RepositoryMonitorThrottle { get => Get(nameof(Service), 60); set => Set(nameof(Service), value); }
        public static int ResourceMonitorThrottle { get => Get(nameof(Service), 60); set => Set(nameof(Service), value); }
        public static bool RestartRequested { get => Get(nameof(Service), false); set => Set(nameof(Service), value); }
        public static bool ShutdownPreparationAutoDisable { get => Get(nameof(Service), false); set => Set(nameof(Service), value); }
        public static bool ShutdownPreparationEnabled { get => Get(nameof(Service), false); set => Set(nameof(Service), value); }
    }

    /// <summary>
    /// Addresses of the outside services; runs and tests point them at local stand-ins.
    /// </summary>
    public static class ServiceUrls
    {
        public static string PrivobexNewsRss { get => Get(nameof(ServiceUrls), "https://privobex.com/blog/rss"); set => Set(nameof(ServiceUrls), value); }
        public static string ProductUpdates { get => Get(nameof(ServiceUrls), "https://my.privobex.com/api/updates"); set => Set(nameof(ServiceUrls), value); }
        public static string LicenseServer { get => Get(nameof(ServiceUrls), "https://my.privobex.com/api/licensing"); set => Set(nameof(ServiceUrls), value); }
    }

    public static class Smtp
    {
        public static string FromAddress { get => Get<string>(nameof(Smtp), null); set => Set(nameof(Smtp), value); }
        public static string Host { get => Get<string>(nameof(Smtp), null); set => Set(nameof(Smtp), value); }
        public static string Password { get => Get<string>(nameof(Smtp), null); set => Set(nameof(Smtp), value); }
        public static int Port { get => Get(nameof(Smtp), 25); set => Set(nameof(Smtp), value); }
        public static bool SslEnabled { get => Get(nameof(Smtp), false); set => Set(nameof(Smtp), value); }
        public static string UserName { get => Get<string>(nameof(Smtp), null); set => Set(nameof(Smtp), value); }
    }

    public static class System
    {
        public static string BaseUrl { get => Get<string>(nameof(System), null); set => Set(nameof(System), value); }
        public static bool ImageBasedServicesEnabled { get => Get(nameof(System), false); set => Set(nameof(System), value); }
        public static string ServiceTempPath { get => Get<string>(nameof(System), null); set => Set(nameof(System), value); }
        public static string WebTempPath { get => Get<string>(nameof(System), null); set => Set(nameof(System), value); }
    }

    public static class Updates
    {
        /// <summary>Maintenance, Major or Disabled.</summary>
        public static string CheckPolicy { get => Get(nameof(Updates), "Maintenance"); set => Set(nameof(Updates), value); }
        public static string LatestVersion { get => Get<string>(nameof(Updates), null); set => Set(nameof(Updates), value); }
    }

    public static class Web
    {
        public static DateTime? AdminBannerExpiry { get => Get<DateTime?>(nameof(Web), null); set => Set(nameof(Web), value); }
        public static string AdminBannerMessage { get => Get<string>(nameof(Web), null); set => Set(nameof(Web), value); }
        public static bool CustomErrorPageEnabled { get => Get(nameof(Web), true); set => Set(nameof(Web), value); }
        public static bool DisableAnonymousLiveNotifications { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool IgnoreServiceWarning { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool IntegratedAuthenticationEnabled { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool LoadBalancingMode { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool RestartRequested { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool SAMLAuthenticationEnabled { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool UseHttpsRedirection { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static bool UseNewGitBackend { get => Get(nameof(Web), false); set => Set(nameof(Web), value); }
        public static int UserDirectoryId { get => Get(nameof(Web), 1); set => Set(nameof(Web), value); }
        public static bool UsernamePasswordAuthenticationEnabled { get => Get(nameof(Web), true); set => Set(nameof(Web), value); }
    }
}
