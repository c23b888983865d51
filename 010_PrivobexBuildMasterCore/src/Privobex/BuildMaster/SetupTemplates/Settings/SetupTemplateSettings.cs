using Privobex.Serialization;

namespace Privobex.BuildMaster.SetupTemplates.Settings
{
    /// <summary>Something an application set up from a template needs; the page shows whether it exists yet.</summary>
    public abstract class SetupTemplateSetting
    {
        /// <summary>The name shown for the setting.</summary>
        [Persistent] public string SettingName { get; set; }
        /// <summary>Why it is needed, shown after its description.</summary>
        [Persistent] public string SettingPurpose { get; set; }
        [Persistent] public bool Optional { get; set; }
    }

    public sealed class CredentialSetting : SetupTemplateSetting
    {
        [Persistent] public string CredentialType { get; set; }
        [Persistent] public string CredentialName { get; set; }
    }

    public sealed class SecureResourceSetting : SetupTemplateSetting
    {
        [Persistent] public string SecureResourceName { get; set; }
    }

    public sealed class VariableSetting : SetupTemplateSetting
    {
        [Persistent] public string VariableName { get; set; }
        [Persistent] public string InitialValue { get; set; }
    }

    public sealed class PipelineSetting : SetupTemplateSetting
    {
        [Persistent] public string PipelineName { get; set; }
    }

    public sealed class ReleaseTemplateSetting : SetupTemplateSetting
    {
        [Persistent] public string ReleaseTemplateName { get; set; }
    }

    public sealed class PlanSetting : SetupTemplateSetting
    {
        [Persistent] public string PlanName { get; set; }
        /// <summary>The plan must be changed from what the template creates.</summary>
        [Persistent] public bool RequiresEdit { get; set; }
    }

    public sealed class BuildTriggerSetting : SetupTemplateSetting
    {
        [Persistent] public string BuildTriggerName { get; set; }
    }

    public sealed class IssueSourceSetting : SetupTemplateSetting
    {
        [Persistent] public string IssueSourceName { get; set; }
    }

    public sealed class ConfigurationFileSetting : SetupTemplateSetting
    {
        [Persistent] public string ConfigurationFileName { get; set; }
        [Persistent] public bool RequiresEdit { get; set; }
    }

    public sealed class TextTemplateSetting : SetupTemplateSetting
    {
        [Persistent] public string TextTemplateName { get; set; }
        [Persistent] public bool RequiresEdit { get; set; }
    }

    public sealed class PackageSourceSetting : SetupTemplateSetting
    {
    }

    public sealed class ContainerSourceSetting : SetupTemplateSetting
    {
        [Persistent] public string ResourceName { get; set; }
        /// <summary>The start of the container repository name offered when creating the source.</summary>
        [Persistent] public string InitialPrefix { get; set; }
    }

    /// <summary>Application settings a template expects; each one not null is compared with the application's setting of the same name.</summary>
    public sealed class ApplicationConfigurationTemplate
    {
        [Persistent] public bool? AllowBuildMasterIssues { get; set; }
        [Persistent] public bool? DisplayIssues { get; set; }
        [Persistent] public bool? DisplayBuildDepends { get; set; }
        [Persistent] public bool? DisplayBuildTests { get; set; }
        [Persistent] public bool? DisplayScripts { get; set; }
        [Persistent] public bool? DisplayPipelines { get; set; }
        [Persistent] public bool? DisplayDatabases { get; set; }
        [Persistent] public bool? DisplayConfigurationFiles { get; set; }
        [Persistent] public bool? UseLilGit { get; set; }
    }
}
