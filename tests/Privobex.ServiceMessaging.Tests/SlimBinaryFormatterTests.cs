/*
 * Round-trip tests for the slim binary formatter. The first test serializes a graph holding
 * strings, nullables, enums, Guids, UTC dates, arrays, lists, dictionaries, a nested object, a
 * null field and a constructor-only type, then writes a marker byte after it. Reading back must
 * stop exactly at the formatter's own end. The second test checks that a type must carry the
 * SlimSerializable attribute to be written or read, even when the type name inside the data is
 * rewritten to an unmarked class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Privobex.Serialization;
using Xunit;

namespace Privobex.ServiceMessaging.Tests
{
    /// <summary>
    /// Each field is a kind of value the round-trip test checks; Nothing stays null and Child is
    /// again a Sample, so one graph covers both a null member and a nested instance of the same
    /// type.
    /// </summary>
    [SlimSerializable]
    public class Sample
    {
        public string Name;
        public int? Count;
        public DayOfWeek Day;
        public Guid Id;
        public DateTime When;
        public byte[] Data;
        public string[] Tags;
        public List<int> Numbers;
        public Dictionary<string, string> Map;
        public Sample Child;
        public object Nothing;
        public ReadOnly Fixed;
    }

    /// <summary>
    /// It has no setter and no parameterless constructor, so getting Amount back shows the
    /// formatter can restore a value that only the constructor assigns.
    /// </summary>
    [SlimSerializable]
    public sealed class ReadOnly
    {
        public ReadOnly(decimal amount) => this.Amount = amount;
        public decimal Amount { get; }
    }

    [SlimSerializable]
    public sealed class Marked
    {
        public string Text;
    }

    /// <summary>
    /// It has the same shape as Marked but lacks the attribute, so renaming Marked to Forged in the
    /// data points at a real class that is not marked.
    /// </summary>
    public sealed class Forged
    {
        public string Text;
    }

    public sealed class SlimBinaryFormatterTests
    {
        [Fact]
        public void RoundTripsWhatMessagesCarryAndStopsAtItsOwnEnd()
        {
            var sample = new Sample
            {
                Name = "ä name",
                Count = 3,
                Day = DayOfWeek.Friday,
                Id = Guid.NewGuid(),
                When = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Data = new byte[] { 1, 2, 3 },
                Tags = new[] { "a", null },
                Numbers = new List<int> { 5, 6 },
                Map = new Dictionary<string, string> { ["k"] = "v" },
                Child = new Sample { Name = "child" },
                Fixed = new ReadOnly(1.5m)
            };

            var stream = new MemoryStream();
            SlimBinaryFormatter.Serialize(sample, stream);
            // Byte 42 sits right after the serialized graph, so the later ReadByte proves
            // Deserialize consumed only its own bytes and left the stream right after them.
            stream.WriteByte(42);
            stream.Position = 0;

            var copy = Assert.IsType<Sample>(SlimBinaryFormatter.Deserialize(stream));
            Assert.Equal(42, stream.ReadByte());
            Assert.Equal(sample.Name, copy.Name);
            Assert.Equal(3, copy.Count);
            Assert.Equal(DayOfWeek.Friday, copy.Day);
            Assert.Equal(sample.Id, copy.Id);
            Assert.Equal(sample.When, copy.When);
            // Kind is checked on its own because DateTime equality compares ticks only, so a Local
            // or Unspecified result would still pass the line above.
            Assert.Equal(DateTimeKind.Utc, copy.When.Kind);
            Assert.Equal(sample.Data, copy.Data);
            Assert.Equal(sample.Tags, copy.Tags);
            Assert.Equal(sample.Numbers, copy.Numbers);
            Assert.Equal("v", copy.Map["k"]);
            Assert.Equal("child", copy.Child.Name);
            Assert.Null(copy.Child.Child);
            Assert.Null(copy.Nothing);
            Assert.Equal(1.5m, copy.Fixed.Amount);
        }

        [Fact]
        public void RefusesTypesNotMarkedSerializable()
        {
            Assert.Throws<SerializationException>(() => SlimBinaryFormatter.SerializeToByteArray(new Forged()));

            // data naming an unmarked type is not turned into an instance of it
            var data = SlimBinaryFormatter.SerializeToByteArray(new Marked { Text = "t" });
            // The bytes are decoded as UTF-8 text and encoded back, so the replace only takes
            // effect where the type name sits in the data as readable text followed by a comma, as
            // in an assembly-qualified name.
            var forged = PrivobexLib.UTF8Encoding.GetBytes(PrivobexLib.UTF8Encoding.GetString(data).Replace(".Marked,", ".Forged,"));
            Assert.IsType<Marked>(SlimBinaryFormatter.DeserializeFromByteArray(data));
            var ex = Assert.Throws<SerializationException>(() => SlimBinaryFormatter.DeserializeFromByteArray(forged));
            Assert.Contains("Forged is not marked", ex.Message);
        }
    }
}
