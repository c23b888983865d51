using System;
using System.Reflection;
using Privobex.Extensibility.IssueSources;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of an issue source type.</summary>
    public class IssueSourceEditor : ExtensionEditor
    {
        protected IssueSourceEditor(Type sourceType, Func<string> getResourceName) : base(sourceType)
            => this.GetResourceName = getResourceName;

        /// <summary>The name of the secure resource currently chosen for the issue source on the page.</summary>
        public Func<string> GetResourceName { get; }

        public static IssueSourceEditor GetEditor(Type sourceType, Func<string> getResourceName)
        {
            ArgumentNullException.ThrowIfNull(sourceType);
            if (!typeof(IssueSource).IsAssignableFrom(sourceType))
                throw new ArgumentException($"{sourceType.Name} is not an issue source.", nameof(sourceType));

            return new IssueSourceEditor(sourceType, getResourceName);
        }

        /// <summary>The properties the source type adds; its resource is the one chosen on the page (<see cref="GetResourceName"/>).</summary>
        protected override bool ShowProperty(PropertyInfo property) => !property.DeclaringType.IsAssignableFrom(typeof(IssueSource));

        public override void WriteToInstance(object instance)
        {
            base.WriteToInstance(instance);
            ((IssueSource)instance).ResourceName = AH.NullIf(this.GetResourceName(), string.Empty);
        }
    }
}
