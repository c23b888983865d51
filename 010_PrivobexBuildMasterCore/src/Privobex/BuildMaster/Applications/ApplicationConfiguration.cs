/*
 * Holds an application's settings as properties marked Persistent, which Persistence turns into
 * and back from the XML stored with the application. The TryCreate overloads narrow an id or an
 * application record down to that XML. Each returns null where a step finds nothing: the global
 * scope, an unknown application, blank XML, or XML that doesn't deserialize. GenerateSlug makes a
 * URL name from an application name.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>
    /// An application's settings, stored as persisted-object XML in the application's ApplicationConfiguration_Xml.
    /// </summary>
    public sealed class ApplicationConfiguration
    {
        [Persistent] public ApplicationSources Sources { get; set; }
        [Persistent] public ApplicationTarget? Target { get; set; }
        [Persistent] public ApplicationDevelopmentPlatform DevelopmentPlatform { get; set; }
        [Persistent] public ApplicationBuildFeatures BuildFeatures { get; set; }
        [Persistent] public ReleaseUsageSettings ReleaseUsage { get; set; }
        /// <summary>Overrides the system's artifact storage when set.</summary>
        [Persistent] public ArtifactStorageMode? ArtifactStorageMode { get; set; }
        [Persistent] public string ArtifactAssetSourceId { get; set; }
        [Persistent] public string Slug { get; set; }
        [Persistent] public string IconUrl { get; set; }
        [Persistent] public bool OnboardingComplete { get; set; }
        [Persistent] public bool UsesPackagePattern { get; set; }
        [Persistent] public string QuickSettingsTemplateName { get; set; }
        [Persistent] public string ImportedPackageName { get; set; }
        [Persistent] public string ImportedPackageVersion { get; set; }
        [Persistent] public string DefaultPipelineName { get; set; }
        [Persistent] public string DefaultReleaseTemplateName { get; set; }
        [Persistent] public string BuildPagesText { get; set; }
        [Persistent] public string CIBuildsNavText { get; set; }
        [Persistent] public bool AllowBuildMasterIssues { get; set; }
        /// <summary>
        /// The display flags start true on a new instance, so a new application shows these
        /// sections until they are turned off.
        /// </summary>
        [Persistent] public bool DisplayIssues { get; set; } = true;
        [Persistent] public bool DisplayBuildDepends { get; set; } = true;
        [Persistent] public bool DisplayBuildTests { get; set; } = true;
        [Persistent] public bool DisplayScripts { get; set; } = true;
        [Persistent] public bool DisplayPipelines { get; set; } = true;
        [Persistent] public bool DisplayDatabases { get; set; } = true;
        [Persistent] public bool DisplayConfigurationFiles { get; set; } = true;
        [Persistent] public bool UseLilGit { get; set; }

        /// <summary>The settings of an application that is being created: no sources yet, releases optional.</summary>
        public static ApplicationConfiguration CreateDefaultNew() => new()
        {
            ReleaseUsage = ReleaseUsageSettings.Optional,
            DevelopmentPlatform = ApplicationDevelopmentPlatform.Other,
            Target = ApplicationTarget.General
        };

        /// <summary>The settings stored for the application, or null when it doesn't exist or has none.</summary>
        public static ApplicationConfiguration TryCreate(Applications_Extended application) => TryCreate(application?.ApplicationConfiguration_Xml);
        /// <summary>
        /// The global scope has no application and so no settings. An unknown id gives null after
        /// the cache reloads once.
        /// </summary>
        public static ApplicationConfiguration TryCreate(ApplicationId applicationId) => applicationId.IsGlobal ? null : TryCreate(ApplicationCache.GetApplication(applicationId));
        public static ApplicationConfiguration TryCreate(int? applicationId) => applicationId is int id ? TryCreate(new ApplicationId(id)) : null;
        /// <summary>
        /// Blank XML counts as no settings, and XML that fails to deserialize also gives null
        /// instead of throwing.
        /// </summary>
        public static ApplicationConfiguration TryCreate(string xml) =>
            !string.IsNullOrWhiteSpace(xml) && Persistence.TryDeserializeFromPersistedObjectXml<ApplicationConfiguration>(xml, out var config) ? config : null;

        /// <summary>A name for URLs: lowercase letters, digits and single dashes, starting with a letter (an application URL that starts with a digit names its id).</summary>
        public static string GenerateSlug(string name)
        {
            var buffer = new StringBuilder();
            // The name is trimmed and lowercased first. ASCII letters and digits are kept, and any
            // run of other characters, including non-ASCII letters, becomes a single dash, except
            // at the start, where no dash is added.
            foreach (char c in (name ?? string.Empty).Trim().ToLowerInvariant())
            {
                if (char.IsAsciiLetterOrDigit(c))
                    buffer.Append(c);
                else if (buffer.Length > 0 && buffer[^1] != '-')
                    buffer.Append('-');
            }
            // Leading digits and dashes are then cut and a trailing dash dropped. " 42 My App!"
            // builds "42-my-app-" and ends as "my-app"; "3D Tool" gives "d-tool". A name with no
            // ASCII letters gives an empty string.
            return buffer.ToString().TrimStart("0123456789-".ToCharArray()).TrimEnd('-');
        }
    }
}
