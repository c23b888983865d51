using System;
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Extensibility
{
    /// <summary>
    /// A component type that the core or an extension offers (an operation, a secure resource, an issue source…),
    /// with the name and description it declares by <see cref="DisplayNameAttribute"/> and <see cref="DescriptionAttribute"/>.
    /// </summary>
    public sealed class ExtensionComponent(Type componentType)
    {
        public Type ComponentType { get; } = componentType ?? throw new ArgumentNullException(nameof(componentType));
        /// <summary>The declared display name, or the type's name.</summary>
        public string Name => this.ComponentType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.ComponentType.Name;
        public string Description => this.ComponentType.GetCustomAttribute<DescriptionAttribute>()?.Description;
        /// <summary>"Full.Type.Name,AssemblyName": the form stored in settings and read back by <see cref="PrivobexExtensionsManager.GetPossiblyExtensibleType"/>.</summary>
        public string ComponentTypeNameAndAssembly => this.ComponentType.FullName + "," + this.ComponentType.Assembly.GetName().Name;
        /// <summary>
        /// The kind of component: the first base class from outside the component's own assembly (an extension's
        /// operation derives from the SDK's Operation), or the topmost base class below object.
        /// </summary>
        public Type ComponentBaseType
        {
            get
            {
                var type = this.ComponentType;
                while (type.BaseType != null && type.BaseType != typeof(object) && type.Assembly == this.ComponentType.Assembly)
                    type = type.BaseType;
                return type;
            }
        }
    }

    /// <summary>Which components a listing includes.</summary>
    [Flags]
    public enum ExtensionComponentFilterOptions
    {
        /// <summary>All of them: the core's built-in components and those of the loaded extensions.</summary>
        None = 0,
        /// <summary>Only those of installed (loaded) extensions, not the core's built-in components.</summary>
        Installed = 1
    }
}
