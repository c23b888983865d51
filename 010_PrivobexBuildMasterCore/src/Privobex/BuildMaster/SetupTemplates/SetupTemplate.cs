using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.SetupTemplates.Settings;
using Privobex.Serialization;

namespace Privobex.BuildMaster.SetupTemplates
{
    /// <summary>
    /// What an application needs set up (credentials, variables, pipelines, ...) to work as its kind of application;
    /// stored as persisted-object XML, edited as JSON.
    /// </summary>
    public sealed class SetupTemplate
    {
        [Persistent] public string Title { get; set; }
        [Persistent] public string Description { get; set; }
        [Persistent] public string NextStepsTitle { get; set; }
        /// <summary>Extensions the template's settings need.</summary>
        [Persistent] public RequiredExtension[] ExtensionsRequired { get; set; }
        [Persistent] public string[] RequiredExtensions { get; set; }
        [Persistent] public SetupTemplateSetting[] Settings { get; set; } = [];
        /// <summary>Application settings the template expects; null leaves them all as they are.</summary>
        [Persistent] public ApplicationConfigurationTemplate Configuration { get; set; }

        /// <summary>The template stored in the row; null when it can't be read.</summary>
        public static SetupTemplate TryCreate(Data.Tables.SetupTemplates data) =>
            Persistence.TryDeserializeFromPersistedObjectXml<SetupTemplate>(data?.SetupTemplate_Configuration, out var template, true) ? template : null;

        public static SetupTemplate TryCreateFromName(string name) =>
            string.IsNullOrWhiteSpace(name) ? null : TryCreate(DB.SetupTemplates_GetSetupTemplates().FirstOrDefault(t => string.Equals(t.SetupTemplate_Name, name, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Reads a template from JSON; each setting names its kind in "type" ("Variable" for a <see cref="VariableSetting"/>, ...).
        /// </summary>
        public static SetupTemplate CreateFromJson(string json)
        {
            var obj = JObject.Parse(json);
            var settings = obj.GetValue("Settings", StringComparison.OrdinalIgnoreCase) as JArray;
            obj.Remove("Settings");
            var template = obj.ToObject<SetupTemplate>() ?? throw new JsonSerializationException("The setup template is empty.");
            template.Settings = settings?.Select(s => ToSetting((JObject)s)).ToArray() ?? [];
            return template;
        }

        /// <summary>
        /// The template as JSON that <see cref="CreateFromJson"/> reads back: each setting with its kind in "type".
        /// </summary>
        public string ToJson()
        {
            var settings = this.Settings;
            this.Settings = null;
            JObject obj;
            try
            {
                obj = JObject.FromObject(this);
            }
            finally
            {
                this.Settings = settings;
            }

            obj.Remove("Settings");
            obj["Settings"] = new JArray((settings ?? []).Select(s =>
            {
                var setting = JObject.FromObject(s);
                setting.AddFirst(new JProperty("type", s.GetType().Name[..^"Setting".Length]));
                return setting;
            }));
            return obj.ToString(Formatting.Indented);
        }

        private static SetupTemplateSetting ToSetting(JObject obj)
        {
            var kind = obj.GetValue("type", StringComparison.OrdinalIgnoreCase)?.ToString();
            var type = typeof(SetupTemplateSetting).Assembly.GetType(typeof(SetupTemplateSetting).Namespace + "." + kind + "Setting");
            if (type == null || !type.IsSubclassOf(typeof(SetupTemplateSetting)))
                throw new JsonSerializationException($"\"{kind}\" is not a kind of setup template setting.");
            return (SetupTemplateSetting)obj.ToObject(type);
        }
    }

    /// <summary>
    /// An extension a template needs, for the product versions from <see cref="MinimumVersion"/> to <see cref="MaximumVersion"/> (either end open when null).
    /// </summary>
    public sealed class RequiredExtension
    {
        [Persistent] public string Name { get; set; }
        [Persistent] public string MinimumVersion { get; set; }
        [Persistent] public string MaximumVersion { get; set; }

        public bool VersionInRange(Version version) =>
            (this.MinimumVersion == null || version >= Version.Parse(this.MinimumVersion)) && (this.MaximumVersion == null || version <= Version.Parse(this.MaximumVersion));
    }
}
