/*
 * Builds links that open documentation pages in a new tab. The constructor joins a relative docs
 * path to a fixed base address, appends tracking query parameters and keeps any fragment after
 * them. The static factories name each documented page and give it a default link text. Null items
 * in the content array are removed before they reach the base A, so a factory can pass an optional
 * content object that may be null.
 */
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class PrivobexDocsLink : A
{
    /* utm parameters:
     * source=buildmaster
     * medium=product
     * campaign=buildmaster25 (change this for major releases)
     */
    public const string utm_bits = "utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster25";

    /// <summary>
    /// When text is not null, it is set as InnerText after the filtered content has been handed to
    /// the base.
    /// </summary>
    public PrivobexDocsLink(string relativeDocsPath, string? text, params object?[] content)
        : base(content.Where(c => c is not null))
    {
        // The path is split at its first "#" so the fragment can follow the query. For
        // "various/licensing/activation#activating", the href ends in "activation?" plus the
        // tracking parameters, then "#activating". With a count of 2, "a#b#c" splits into "a" and
        // "b#c", so any later "#" stays in the fragment.
        var parts = relativeDocsPath.Split("#", 2);

        this.Target = "_blank";
        // The path is inserted without escaping, so callers must pass a URL-safe path.
        this.Href = "https://docs.vendor.example/docs/" + parts[0] + "?" + utm_bits;
        if (parts.Length > 1)
            this.Href += "#" + parts[1];

        if (text != null)
            this.InnerText = text;
    }

    // docs URLs should not be forgotten and deprecated or ignored!!


    public static PrivobexDocsLink BackingUpRestoringApplications(string text = "Backing Up & Restoring Applications Documentation") => new("buildmaster/administration/applications/backup-restore", text);
    /// <summary>
    /// Factories that pass only a path and text give an empty content array, so the link body is
    /// just the default text or the caller's text.
    /// </summary>
    public static PrivobexDocsLink Rafts(string text = "Rafts Documentation") => new("buildmaster/administration/rafts", text);
    /// <summary>
    /// This page sits under the legacy section of the docs path.
    /// </summary>
    public static PrivobexDocsLink Deployables(string text = "Deployables Documentation") => new("buildmaster/legacy/deployables", text);
    public static PrivobexDocsLink Artifacts(string text = "BuildMaster-hosted Artifacts Documentation") => new("buildmaster/ci-cd/continuous-integration/packaging/artifacts", text);
    public static PrivobexDocsLink BackupRestore(string text = "Backing Up BuildMaster Documentation") => new("buildmaster/installation-and-maintenance/backing-up", text);
    public static PrivobexDocsLink InfrastructureSync(string text = "Infrastructure Synchronization Documentation") => new("buildmaster/administration/agents-and-infrastructure/sync", text);
    public static PrivobexDocsLink BuildMasterApiEndpoints(string text = "BuildMaster API Endpoints & Methods Documentation") => new("buildmaster/reference/api/native", text);
    public static PrivobexDocsLink SetupTemplates(string text = "Setup Templates Documentation") => new("buildmaster/applications/concepts/setup-templates", text);
    public static PrivobexDocsLink ApplicationTemplates(string text = "Application Templates Documentation") => new("buildmaster/applications/concepts/templates", text);
    public static PrivobexDocsLink ContainerAndPackageSources(string text = "Container & Package Sources Documentation") => new("buildmaster/ci-cd/continuous-integration/packaging/package-and-container-sources", text);

    /// <summary>
    /// Shares its path with ContainerAndPackageSources, so both open the same page under different
    /// default text.
    /// </summary>
    public static PrivobexDocsLink PackagesAndDependencies(string text = "Package & Dependencies Documentation") => new("buildmaster/ci-cd/continuous-integration/packaging/package-and-container-sources", text);
    
    /// <summary>
    /// Takes an optional content object; if it is null, the constructor's null filter drops it. Its
    /// path has no product prefix and differs from the one BackupRestore uses.
    /// </summary>
    public static PrivobexDocsLink BackupAndRestore(string text = "Backup & Restore", object? content = null) => new("installation/backing-up-restoring", text, content);
    public static PrivobexDocsLink SecureResources(string text = "Credentials & Resources Documentation") => new("buildmaster/administration/resource-credentials", text);
    /// <summary>
    /// Has the same path and default text as SecureResources; only the method name differs.
    /// </summary>
    public static PrivobexDocsLink SecureCredentials(string text = "Credentials & Resources Documentation") => new("buildmaster/administration/resource-credentials", text);
    public static PrivobexDocsLink Environments(string text = "Environments Documentation") => new("buildmaster/administration/agents-and-infrastructure/environments", text);
    public static PrivobexDocsLink ExtendingBuildMaster(string text = "Extending BuildMaster") => new("buildmaster/reference/extensions", text);
    
    public static PrivobexDocsLink HighAvailability(string text = "High Availability") => new("buildmaster/installation/load-balancing-and-automatic-failover", text);

    public static PrivobexDocsLink Agents(string text = "Agents Documentation") => new("buildmaster/administration/agents-and-infrastructure/agents", text);
    /// <summary>
    /// Opens the same agents page as Agents, with different default text.
    /// </summary>
    public static PrivobexDocsLink PrivobexAgent(string text = "Privobex Agent Documentation") => new("buildmaster/administration/agents-and-infrastructure/agents", text);
    public static PrivobexDocsLink AdvancedLdap(string text = "Advanced LDAP Configuration") => new("various/ldap/advanced", text);
    public static PrivobexDocsLink Saml(string text = "SAML & Single Sign-on") => new("various/saml/overview", text);
    /// <summary>
    /// Uses a single hyphenated path segment instead of slash-separated ones; the constructor
    /// handles both forms the same way.
    /// </summary>
    public static PrivobexDocsLink AzureAdSaml(string text = "Entra ID (Azure AD) Single Sign-on") => new("various-saml-azure-ad", text);
    public static PrivobexDocsLink PingIdSaml(string text = "PingID Single Sign-on") => new("various-saml-ping-id", text);
    public static PrivobexDocsLink Extensions(string text = "Extending BuildMaster") => new("buildmaster-reference-extensions", text);
    public static PrivobexDocsLink ConfigurationFiles(string text = "Configuration Files") => new("buildmaster-applications-configuration-files", text);
    /// <summary>
    /// The first argument to AH.NullIf is "#" plus serviceNameAnchor, so a null anchor gives "#",
    /// which equals the second argument. Any "#" left in the path is split off by the constructor
    /// and placed after the tracking query.
    /// </summary>
    public static PrivobexDocsLink GitServices(string? serviceNameAnchor = null, string text = "Git Services Documentation") => new("buildmaster-git-source-control" + AH.NullIf("#" + serviceNameAnchor, "#"), text);
    /// <summary>
    /// Builds its anchor suffix the same way as GitServices.
    /// </summary>
    public static PrivobexDocsLink CIServices(string? serviceNameAnchor = null, string text = "CI Services Documentation") => new("buildmaster-ci-cd-continuous-integration-importing-builds" + AH.NullIf("#" + serviceNameAnchor, "#"), text);
    /// <summary>
    /// Builds its anchor suffix the same way as GitServices.
    /// </summary>
    public static PrivobexDocsLink IssueServices(string? serviceNameAnchor = null, string text = "Issue Tracker Services Documentation") => new("buildmaster-applications-issue-tracking" + AH.NullIf("#" + serviceNameAnchor, "#"), text);
    /// <summary>
    /// The constructor moves the "#activating" fragment in this path to after the query.
    /// </summary>
    public static PrivobexDocsLink LicenseActivation(string text = "License Activation") => new("various/licensing/activation#activating", text);
    /// <summary>
    /// Declared internal, unlike most factories here, so only this assembly can call it.
    /// </summary>
    internal static PrivobexDocsLink BuildMaster22UpgradeNotes(string text = "BuildMaster 2022 Upgrade Notes") => new("buildmaster-upgrade-2022", text);

    /// <summary>
    /// The default text can be overridden per call; every factory here passes its text straight to
    /// the constructor.
    /// </summary>
    public static PrivobexDocsLink DockerRunConfig(string text = "Docker Run Config Documentation") => new("buildmaster-docker-run-config", text);

    public static PrivobexDocsLink DockerComposeFile(string text = "Docker Compose File Documentation") => new("buildmaster-docker-compose-file", text);

    public static PrivobexDocsLink ImageBasedservices(string text = "Image-based Services Documentation") => new("buildmaster-image-based-services", text);
    
    public static PrivobexDocsLink DockerInstallation(string text = "Installing & Integrating with Docker Engine") => new("buildmaster-docker-engine-integration", text);

    public static PrivobexDocsLink MigrateToIIS(string text = "Hosting Through IIS Instead of the Integrated Web Server") => new("various-iis-switching-to-iis", text);
    public static PrivobexDocsLink HttpsOnWindows(string text = "HTTPS Support on Windows") => new("installation-windows-https-support", text);

    public static PrivobexDocsLink LinuxDocker(string text = "Linux installation guide") => new("proget/installation/installation-guide/linux-docker", text);

    public static PrivobexDocsLink IntegratedWindowsAuthentication(string text = "Integrated Windows Authentication") => new("various/ldap/integrated-authentication", text);

    
    /// <summary>
    /// The constructor places the enhanced-database-monitoring fragment after the tracking query;
    /// content may be null.
    /// </summary>
    internal static PrivobexDocsLink DatabaseMonitoringAndMaintenance(string text = "Database Monitoring and Maintenance", object? content = null) => new("installation/sql-server#enhanced-database-monitoring", text, content);
    
    internal static PrivobexDocsLink ConfigurationFile(string text = "Installation Configuration documentation", object? content = null) => new("installation/configuration-files", text, content);

    /// <summary>
    /// Like DatabaseMonitoringAndMaintenance, this targets a fragment on the sql-server
    /// installation page.
    /// </summary>
    public static PrivobexDocsLink SqlServerRequiredPermissions(string text = "Required Database Permissions", object? content = null) => new("installation/sql-server#required-database-permissions", text, content);
    
    /// <summary>
    /// The optional content is passed through and dropped when it is null.
    /// </summary>
    internal static PrivobexDocsLink HttpRequestLogging(string text = "HTTP Request Logging", object? content = null) => new("installation/logging/http-request-logging", text, content);
}
