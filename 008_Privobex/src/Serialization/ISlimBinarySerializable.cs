using System.IO;

namespace Privobex.Serialization
{
    /// <summary>
    /// A type that writes itself; it names the method that reads it back with <see cref="SlimDeserializeMethodAttribute"/>.
    /// </summary>
    public interface ISlimBinarySerializable
    {
        void Serialize(Stream destination);
    }
}
