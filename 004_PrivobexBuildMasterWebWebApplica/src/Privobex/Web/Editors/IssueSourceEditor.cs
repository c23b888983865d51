using System;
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
    }
}
