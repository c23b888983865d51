/*
 * Reports the application's status as an indented JSON object, without requiring a license or
 * authentication. The response holds fixed application and database fields, each installed
 * extension with its version, the instance name, the license state, version strings, the process
 * start time and the status returned by the service messenger. Version strings are read once from
 * assembly metadata and cached. The start time is computed once, when the type is initialized.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility;
using Privobex.Licensing;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;

[LicenseNotRequired]
[CanonicalUrl("/health")]
[AuthenticationNotRequired]
internal sealed class HealthHandler : IHttpAsyncHandler
{
    /// <summary>
    /// Milliseconds since the Unix epoch at which the current process started; a start one second
    /// after the epoch gives 1000.
    /// </summary>
    public static readonly long StartupTime = GetStartupTime();
    /// <summary>
    /// PublicationOnly may run the factory on several threads at once, but every caller sees the
    /// first stored value; a missing attribute yields null.
    /// </summary>
    private static readonly Lazy<string> versionNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, LazyThreadSafetyMode.PublicationOnly);
    private static readonly Lazy<string> releaseNumber = new Lazy<string>(() => typeof(HealthHandler).Assembly.GetName().Version.ToString(3), LazyThreadSafetyMode.PublicationOnly);

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "application/json";
        // Disposing the JSON writer closes the inner StreamWriter, which flushes the body. The
        // awaited status call happens before the last properties are written.
        using var writer = new JsonTextWriter(new StreamWriter(context.Response.OutputStream, PrivobexLib.UTF8Encoding)) { Formatting = Formatting.Indented };

        writer.WriteStartObject();
        writer.WritePropertyName("applicationName");
        writer.WriteValue("BuildMaster");
        writer.WritePropertyName("databaseStatus");
        writer.WriteValue("OK");
        writer.WritePropertyName("databaseStatusDetails");
        writer.WriteNull();
        writer.WritePropertyName("extensionsInstalled");
        writer.WriteStartObject();
        // Each extension name becomes a property key, with its version written as a string value.
        foreach (var extension in ExtensionsManager.GetExtensions())
        {
            writer.WritePropertyName(extension.Name);
            writer.WriteValue(extension.Version.ToString());
        }
        writer.WriteEndObject();
        writer.WritePropertyName("instanceName");
        writer.WriteValue(BuildMasterConfig.Agents.InstanceId);
        writer.WritePropertyName("licenseStatus");
        // licenseStatusDetail is written in both branches: it holds the key status description on
        // error and null otherwise.
        if (WUtil.SystemHealth.LicenseError)
        {
            writer.WriteValue("Error");
            writer.WritePropertyName("licenseStatusDetail");
            writer.WriteValue(LicensingInformation.Current.LicenseKeyStatusDescription);
        }
        else
        {
            writer.WriteValue("OK");
            writer.WritePropertyName("licenseStatusDetail");
            writer.WriteNull();
        }
        writer.WritePropertyName("versionNumber");
        writer.WriteValue(versionNumber.Value);
        writer.WritePropertyName("releaseNumber");
        writer.WriteValue(releaseNumber.Value);
        writer.WritePropertyName("startTime");
        writer.WriteValue(StartupTime);
        var result = await BuildMasterServiceMessenger.GetStatusAsync();
        writer.WritePropertyName("serviceStatus");
        // When the service is running, the detail is the messenger's ErrorText; in any other state
        // it is the status name.
        writer.WriteValue(result.Status == ExtendedServiceStatus.Running ? "OK" : "Error");
        writer.WritePropertyName("serviceStatusDetail");
        writer.WriteValue(result.Status == ExtendedServiceStatus.Running ? result.ErrorText : result.Status.ToString());

        writer.WriteEndObject();
    }

    private static long GetStartupTime()
    {
        using (var proc = Process.GetCurrentProcess())
        {
            // Dividing the tick difference by 10,000 ticks per millisecond drops the
            // sub-millisecond part.
            return (proc.StartTime.ToUniversalTime() - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
