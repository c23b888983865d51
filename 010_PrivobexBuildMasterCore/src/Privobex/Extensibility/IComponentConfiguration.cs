using System;
using System.Collections.Generic;
using System.Threading;

namespace Privobex.Extensibility
{
    /// <summary>
    /// The values set so far on a component being configured, by property name, and the context its editor runs in.
    /// </summary>
    public interface IComponentConfiguration
    {
        ComponentConfigurationValue this[string propertyName] { get; }
        object EditorContext { get; }
    }

    /// <summary>
    /// A property value of a component being configured, as text; the default value is "not set".
    /// </summary>
    public readonly struct ComponentConfigurationValue
    {
        public ComponentConfigurationValue(string value) => this.Value = value;

        public string Value { get; }

        public override string ToString() => this.Value ?? string.Empty;
    }

    /// <summary>
    /// Offers values for a property while it is edited.
    /// </summary>
    public interface ISuggestionProvider
    {
        IAsyncEnumerable<string> GetSuggestionsAsync(IComponentConfiguration config, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The property's editor offers the values of the <see cref="ISuggestionProvider"/> named.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SuggestableValueAttribute(Type suggestionProvider) : Attribute
    {
        public Type SuggestionProvider { get; } = suggestionProvider;
    }
}
