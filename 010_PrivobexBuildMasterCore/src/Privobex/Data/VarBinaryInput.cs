namespace Privobex.Data;

/// <summary>
/// Binary data passed to a routine (a bytea argument).
/// </summary>
public readonly struct VarBinaryInput
{
    public VarBinaryInput(byte[] bytes) => this.Bytes = bytes;

    public byte[] Bytes { get; }

    public static explicit operator VarBinaryInput(byte[] bytes) => new(bytes);
    public static implicit operator byte[](VarBinaryInput value) => value.Bytes;
}
