using System;

namespace Privobex.Serialization
{
    /// <summary>
    /// Marks a property that <see cref="Persistence"/> writes to and reads from persisted-object XML.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class PersistentAttribute : Attribute
    {
        /// <summary>
        /// The value is stored encrypted (as SecureString values always are).
        /// </summary>
        public bool Encrypted { get; set; }
    }
}
