/*
 * Reads app settings whose keys are "IntegratedWebServer." followed by the calling property's
 * name, which CallerMemberName supplies. For example, WebAppPath reads
 * IntegratedWebServer.WebAppPath. When the Prefixes setting is missing or blank, it falls back to
 * the shared web server URLs. Each access reads the setting again, with no caching.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

internal static class IntegratedWebServerConfig
{
    public static IReadOnlyList<string> Prefixes => ReadAppSettingsArray() ?? Privobex.BuildMaster.Configurations.SharedConfig.WebServerUrls;
    public static string WebAppPath => ReadAppSettingsString();

    public static string ReservationUser => ReadAppSettingsString();

    /// <summary>
    /// A missing key yields null from AppSettings.
    /// </summary>
    private static string ReadAppSettingsString([CallerMemberName] string keyName = null)
        => ConfigurationManager.AppSettings["IntegratedWebServer." + keyName];
    private static bool? ReadAppSettingsBool([CallerMemberName] string keyName = null)
        => bool.TryParse(ReadAppSettingsString(keyName), out bool value) ? value : null;

    private static string[] ReadAppSettingsArray([CallerMemberName] string keyName = null)
    {
        var value = ReadAppSettingsString(keyName);
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // "x; ;y" becomes ["x","y"], because parts are trimmed and empty ones are dropped.
        return value.Split(';').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
    }
}
