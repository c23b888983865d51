using System;

namespace Privobex.Serialization
{
    /// <summary>
    /// Names the static method (taking a <see cref="System.IO.Stream"/>) that reads back an <see cref="ISlimBinarySerializable"/> instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
    public sealed class SlimDeserializeMethodAttribute : Attribute
    {
        public SlimDeserializeMethodAttribute(string methodName) => this.MethodName = methodName;

        public string MethodName { get; }
    }
}
