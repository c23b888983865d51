using System;
using System.Reflection;
using Privobex.Extensibility.IssueTrackers;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of an issue tracker project type.</summary>
    public class IssueTrackerProjectEditor : ExtensionEditor
    {
        protected IssueTrackerProjectEditor(Type projectType) : base(projectType)
        {
        }

        /// <summary>
        /// Shows only the properties the project type adds to <see cref="IssueTrackerProject"/> (how its issues map to
        /// releases), leaving out the project, version mapping and sync state the page shows itself.
        /// </summary>
        public bool DisplayOnlyAdvancedMappingProperties { get; set; }

        public static IssueTrackerProjectEditor GetEditor(Type projectType)
        {
            ArgumentNullException.ThrowIfNull(projectType);
            if (!typeof(IssueTrackerProject).IsAssignableFrom(projectType))
                throw new ArgumentException($"{projectType.Name} is not an issue tracker project.", nameof(projectType));

            return new IssueTrackerProjectEditor(projectType);
        }

        protected override bool ShowProperty(PropertyInfo property)
            => !this.DisplayOnlyAdvancedMappingProperties || !property.DeclaringType.IsAssignableFrom(typeof(IssueTrackerProject));
    }
}
