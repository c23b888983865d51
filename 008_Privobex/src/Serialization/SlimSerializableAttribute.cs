using System;

namespace Privobex.Serialization
{
    /// <summary>
    /// Marks a class or struct whose instance fields <see cref="SlimBinaryFormatter"/> may write and read back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = false)]
    public sealed class SlimSerializableAttribute : Attribute
    {
    }
}
