/*
 * Turns one value at a time into a compact tagged byte stream and back. Each value starts with one
 * type-code byte. Write picks that code from the runtime type and recurses into elements and
 * fields, and Read mirrors it code by code, so both sides must keep the same order of steps.
 * Enums, arrays, lists, dictionaries, marked objects and custom types also carry a type name,
 * which Read loads with Type.GetType. Marked objects are written as bare field values with no
 * names, in the order GetFields gives for both directions.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Privobex.Serialization
{
    /// <summary>
    /// Writes and reads one value at a time: primitives, strings, enums, arrays, lists, dictionaries,
    /// <see cref="SlimSerializableAttribute"/> types (all their instance fields) and <see cref="ISlimBinarySerializable"/> types.
    /// Each value is self-delimiting, so a reader may go on reading the stream after it.
    /// </summary>
    public static class SlimBinaryFormatter
    {
        /// <summary>
        /// Field lists per type from GetFields, built once and reused. It is concurrent so that
        /// Write and Read on several threads see one fixed order.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new();

        /// <summary>
        /// Each member is written as its ordinal byte (Null 0, Boolean 1, … Custom 25), so
        /// reordering or inserting members changes what stored bytes mean.
        /// </summary>
        private enum Code : byte
        {
            Null, Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal, Char,
            String, DateTime, TimeSpan, Guid, DateTimeOffset, ByteArray, Enum, Array, List, Dictionary, Object, Custom
        }

        /// <summary>
        /// Writes into an in-memory buffer and returns its bytes, ready for
        /// DeserializeFromByteArray.
        /// </summary>
        public static byte[] SerializeToByteArray(object value)
        {
            using var buffer = new MemoryStream();
            Serialize(value, buffer);
            return buffer.ToArray();
        }
        public static object DeserializeFromByteArray(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // A read-only stream over the caller's array; only the first value is read, and any
            // bytes after it are ignored.
            using var buffer = new MemoryStream(data, false);
            return Deserialize(buffer);
        }
        public static void Serialize(object value, Stream destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            // leaveOpen is true, so the caller's stream stays usable and more values can be
            // appended after this one.
            using var writer = new BinaryWriter(destination, PrivobexLib.UTF8Encoding, true);
            Write(writer, value);
        }
        public static object Deserialize(Stream source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // leaveOpen is true here too, so the caller can go on reading later values from the
            // stream.
            using var reader = new BinaryReader(source, PrivobexLib.UTF8Encoding, true);
            return Read(reader);
        }

        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                // Null is tested first, since BinaryWriter.Write(string) cannot take null and
                // every later case assumes a value.
                case null: writer.Write((byte)Code.Null); return;
                case Enum e:
                    writer.Write((byte)Code.Enum);
                    writer.Write(e.GetType().AssemblyQualifiedName);
                    // The value is widened to Int64 whatever the enum's underlying type; Read
                    // rebuilds it with Enum.ToObject on the named type.
                    writer.Write(Convert.ToInt64(e));
                    return;
                case bool v: writer.Write((byte)Code.Boolean); writer.Write(v); return;
                case byte v: writer.Write((byte)Code.Byte); writer.Write(v); return;
                case sbyte v: writer.Write((byte)Code.SByte); writer.Write(v); return;
                case short v: writer.Write((byte)Code.Int16); writer.Write(v); return;
                case ushort v: writer.Write((byte)Code.UInt16); writer.Write(v); return;
                case int v: writer.Write((byte)Code.Int32); writer.Write(v); return;
                case uint v: writer.Write((byte)Code.UInt32); writer.Write(v); return;
                case long v: writer.Write((byte)Code.Int64); writer.Write(v); return;
                case ulong v: writer.Write((byte)Code.UInt64); writer.Write(v); return;
                case float v: writer.Write((byte)Code.Single); writer.Write(v); return;
                case double v: writer.Write((byte)Code.Double); writer.Write(v); return;
                case decimal v: writer.Write((byte)Code.Decimal); writer.Write(v); return;
                // Written as its UTF-16 code unit rather than through BinaryWriter.Write(char),
                // which encodes with the writer's encoding; this way every char, including a lone
                // surrogate, takes exactly two bytes.
                case char v: writer.Write((byte)Code.Char); writer.Write((ushort)v); return;
                case string v: writer.Write((byte)Code.String); writer.Write(v); return;
                // ToBinary keeps the DateTime's Kind along with its ticks, and FromBinary restores
                // both.
                case DateTime v: writer.Write((byte)Code.DateTime); writer.Write(v.ToBinary()); return;
                case TimeSpan v: writer.Write((byte)Code.TimeSpan); writer.Write(v.Ticks); return;
                // ToByteArray gives 16 bytes, which Read takes back with ReadExactly(reader, 16).
                case Guid v: writer.Write((byte)Code.Guid); writer.Write(v.ToByteArray()); return;
                case DateTimeOffset v:
                    writer.Write((byte)Code.DateTimeOffset);
                    writer.Write(v.Ticks);
                    // The offset is stored as whole minutes in an Int16, so +05:30 is written as
                    // 330. The ticks are those of the local clock time.
                    writer.Write((short)v.Offset.TotalMinutes);
                    return;
                // byte[] is matched here, before the general Array branch, so it is written as a
                // length and raw bytes instead of one tagged byte per element.
                case byte[] v:
                    writer.Write((byte)Code.ByteArray);
                    writer.Write(v.Length);
                    writer.Write(v);
                    return;
                case ISlimBinarySerializable custom:
                    writer.Write((byte)Code.Custom);
                    writer.Write(custom.GetType().AssemblyQualifiedName);
                    // The type name may still sit in the writer's buffer. Flushing puts it on the
                    // stream before the custom type writes to that stream directly.
                    writer.Flush();
                    custom.Serialize(writer.BaseStream);
                    return;
            }

            // ISlimBinarySerializable wins over the attribute because its case is in the switch
            // above. The attribute is checked before the collection branches, so a marked type
            // that is also a list is written field by field.
            var type = value.GetType();
            if (type.IsDefined(typeof(SlimSerializableAttribute), true))
            {
                writer.Write((byte)Code.Object);
                writer.Write(type.AssemblyQualifiedName);
                // No field count or names are written; Read relies on GetFields giving the same
                // fields in the same order for this type.
                foreach (var field in GetFields(type))
                    Write(writer, field.GetValue(value));
            }
            else if (value is Array array)
            {
                // Only Length is written, which would lose the dimensions of a multidimensional
                // array, so such arrays are refused.
                if (array.Rank != 1)
                    throw new SerializationException("Only one-dimensional arrays can be serialized.");

                writer.Write((byte)Code.Array);
                // The element type is written, not the array type, because Read builds the array
                // with Array.CreateInstance(elementType, length).
                writer.Write(type.GetElementType().AssemblyQualifiedName);
                writer.Write(array.Length);
                foreach (var item in array)
                    Write(writer, item);
            }
            else if (value is IDictionary dictionary)
            {
                writer.Write((byte)Code.Dictionary);
                // The concrete type is written so Read can create it. Read's CreateInstance needs
                // it to be non-abstract with a public parameterless constructor, or reading fails.
                writer.Write(type.AssemblyQualifiedName);
                writer.Write(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Key, then value, for each entry; Read takes them in the same order.
                    Write(writer, entry.Key);
                    Write(writer, entry.Value);
                }
            }
            else if (value is IList list)
            {
                writer.Write((byte)Code.List);
                writer.Write(type.AssemblyQualifiedName);
                writer.Write(list.Count);
                foreach (var item in list)
                    Write(writer, item);
            }
            else
            {
                // Any other type, such as an unmarked class or struct, has no encoding here.
                throw new SerializationException($"Type {type.FullName} is not marked as SlimSerializable.");
            }
        }

        private static object Read(BinaryReader reader)
        {
            // At end of stream ReadByte throws EndOfStreamException. A byte past Custom lands in
            // the default case.
            var code = (Code)reader.ReadByte();
            switch (code)
            {
                case Code.Null: return null;
                case Code.Boolean: return reader.ReadBoolean();
                case Code.Byte: return reader.ReadByte();
                case Code.SByte: return reader.ReadSByte();
                case Code.Int16: return reader.ReadInt16();
                case Code.UInt16: return reader.ReadUInt16();
                case Code.Int32: return reader.ReadInt32();
                case Code.UInt32: return reader.ReadUInt32();
                case Code.Int64: return reader.ReadInt64();
                case Code.UInt64: return reader.ReadUInt64();
                case Code.Single: return reader.ReadSingle();
                case Code.Double: return reader.ReadDouble();
                case Code.Decimal: return reader.ReadDecimal();
                case Code.Char: return (char)reader.ReadUInt16();
                case Code.String: return reader.ReadString();
                case Code.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case Code.TimeSpan: return new TimeSpan(reader.ReadInt64());
                case Code.Guid: return new Guid(ReadExactly(reader, 16));
                case Code.DateTimeOffset:
                    {
                        var ticks = reader.ReadInt64();
                        return new DateTimeOffset(ticks, TimeSpan.FromMinutes(reader.ReadInt16()));
                    }
                // The Int32 length comes first. A negative length makes ReadBytes throw, and a
                // stream that ends early gives EndOfStreamException.
                case Code.ByteArray: return ReadExactly(reader, reader.ReadInt32());
                case Code.Enum:
                    {
                        var type = ReadType(reader);
                        // Enum.ToObject needs an enum type, so a name that loads a non-enum type
                        // is refused here.
                        if (!type.IsEnum)
                            throw new SerializationException($"Type {type.FullName} is not an enum.");
                        return Enum.ToObject(type, reader.ReadInt64());
                    }
                case Code.Array:
                    {
                        var elementType = ReadType(reader);
                        // Each element carries its own code, so an object[] may hold mixed types;
                        // SetValue throws when an element does not fit the element type.
                        var array = Array.CreateInstance(elementType, reader.ReadInt32());
                        for (int i = 0; i < array.Length; i++)
                            array.SetValue(Read(reader), i);
                        return array;
                    }
                case Code.List:
                    {
                        // CreateInstance checks that the written type is a creatable IList; the
                        // list is then filled with Add in written order.
                        var list = (IList)CreateInstance(ReadType(reader), typeof(IList));
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                            list.Add(Read(reader));
                        return list;
                    }
                case Code.Dictionary:
                    {
                        var dictionary = (IDictionary)CreateInstance(ReadType(reader), typeof(IDictionary));
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            var key = Read(reader);
                            // The indexer is used instead of Add, so a repeated key keeps its last
                            // value rather than throwing.
                            dictionary[key] = Read(reader);
                        }
                        return dictionary;
                    }
                case Code.Object:
                    {
                        var type = ReadType(reader);
                        // Only marked types are filled from the stream, the same rule Write
                        // applies.
                        if (!type.IsDefined(typeof(SlimSerializableAttribute), true))
                            throw new SerializationException($"Type {type.FullName} is not marked as SlimSerializable.");

                        // A parameterless constructor, public or not, runs when there is one, so
                        // field initializers run before the fields are overwritten. Otherwise
                        // GetUninitializedObject gives zeroed fields and runs no constructor. For
                        // a struct the instance is a box, and SetValue changes that box, which is
                        // what is returned.
                        var instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is ConstructorInfo ctor && !type.IsAbstract
                            ? ctor.Invoke(null)
                            : RuntimeHelpers.GetUninitializedObject(type);
                        // Values are taken in the exact order Write produced them. A field added,
                        // removed or renamed since writing shifts every later value.
                        foreach (var field in GetFields(type))
                            field.SetValue(instance, Read(reader));
                        return instance;
                    }
                case Code.Custom:
                    {
                        var type = ReadType(reader);
                        if (!typeof(ISlimBinarySerializable).IsAssignableFrom(type))
                            throw new SerializationException($"Type {type.FullName} does not implement ISlimBinarySerializable.");

                        // The type must name its reader with SlimDeserializeMethodAttribute. That
                        // attribute has Inherited = false, so a subclass needs its own.
                        var methodName = type.GetCustomAttribute<SlimDeserializeMethodAttribute>()?.MethodName
                            ?? throw new SerializationException($"Type {type.FullName} has no SlimDeserializeMethod.");
                        var method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Stream) }, null)
                            ?? throw new SerializationException($"Type {type.FullName} has no static {methodName}(Stream) method.");
                        try
                        {
                            // The named method reads straight from the underlying stream,
                            // mirroring custom.Serialize on write. It must stop at the end of its
                            // own data for later values to be read correctly.
                            return method.Invoke(null, new object[] { reader.BaseStream });
                        }
                        catch (TargetInvocationException ex) when (ex.InnerException != null)
                        {
                            // Reflection wraps the method's exception; the inner one is rethrown
                            // so callers see what the method itself raised.
                            throw ex.InnerException;
                        }
                    }
                default:
                    throw new SerializationException($"Unknown type code {(byte)code} in serialized data.");
            }
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            var data = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into EndOfStreamException here.
            if (data.Length != count)
                throw new EndOfStreamException();
            return data;
        }
        private static Type ReadType(BinaryReader reader)
        {
            var name = reader.ReadString();
            // throwOnError is false, so a type that cannot be loaded gives null, reported here
            // with the failing name.
            return Type.GetType(name, false) ?? throw new SerializationException($"Type {name} could not be loaded.");
        }
        private static object CreateInstance(Type type, Type required)
        {
            // List<int> passes this check, for example. An interface, an abstract type or a type
            // without a public parameterless constructor is refused before Activator is called.
            if (!required.IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                throw new SerializationException($"Type {type.FullName} cannot be read back as {required.Name}.");
            return Activator.CreateInstance(type);
        }
        private static FieldInfo[] GetFields(Type type)
        {
            return fieldCache.GetOrAdd(type, t =>
            {
                var chain = new System.Collections.Generic.List<Type>();
                // Walks from the type up to, but not including, object or ValueType, inserting at
                // the front so the base-most class comes first.
                for (var current = t; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
                    chain.Insert(0, current);

                // Each class adds only its own fields (DeclaredOnly), skipping [NonSerialized]
                // ones and sorted by ordinal name. For class B : A, with A declaring y and x and B
                // declaring a, the order is A.x, A.y, B.a, whatever order reflection lists them
                // in.
                return chain
                    .SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized)
                        .OrderBy(f => f.Name, StringComparer.Ordinal))
                    .ToArray();
            });
        }
    }
}
