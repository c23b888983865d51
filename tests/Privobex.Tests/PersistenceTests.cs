/*
 * Tests of attribute-driven XML persistence. Only members marked Persistent are written, private
 * ones included. SecureString and Encrypted values never appear as plain text, and a subtype held
 * in a member of its base type comes back as the subtype. The root element names the type and its
 * assembly, so XML can be type-checked before it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Xml.Linq;
using Privobex.Serialization;
using Xunit;

namespace Privobex.Tests
{
    public class PersistenceTests
    {
        public enum Mode { First, Second }

        /// <summary>
        /// Missing stays unset, Hidden is private and reached through GetHidden and SetHidden, and
        /// NotPersisted has no attribute, so the round trip shows what is written and what is not.
        /// </summary>
        public class Config
        {
            [Persistent] public string Name { get; set; }
            [Persistent] public int Count { get; set; }
            [Persistent] public int? Missing { get; set; }
            [Persistent] public Mode Mode { get; set; }
            [Persistent] public DateTime When { get; set; }
            [Persistent] public string[] Tags { get; set; }
            [Persistent] public List<Part> Parts { get; set; } = new();
            [Persistent] public Part Main { get; set; }
            [Persistent] public SecureString Password { get; set; }
            [Persistent(Encrypted = true)] public string Token { get; set; }
            [Persistent] private string Hidden { get; set; }
            public string NotPersisted { get; set; }

            public string GetHidden() => this.Hidden;
            public void SetHidden(string value) => this.Hidden = value;
        }
        public class Part
        {
            [Persistent] public string Value { get; set; }
        }
        /// <summary>
        /// It is stored in members declared as Part, so reading it back as SpecialPart shows that
        /// the XML records each value's runtime type.
        /// </summary>
        public sealed class SpecialPart : Part
        {
            [Persistent] public bool Flag { get; set; }
        }

        [Fact]
        public void RoundTripKeepsPersistentPropertiesOnly()
        {
            var config = new Config
            {
                Name = "a<b>\"c\"",
                Count = 42,
                Mode = Mode.Second,
                When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Tags = ["x", "y z"],
                Parts = { new Part { Value = "p1" }, new SpecialPart { Value = "p2", Flag = true } },
                Main = new SpecialPart { Value = "main", Flag = true },
                Password = AH.CreateSecureString("pa55"),
                Token = "secret-token",
                NotPersisted = "gone"
            };
            config.SetHidden("hidden");

            var xml = Persistence.SerializeToPersistedObjectXml(config);
            // These checks run on the raw text, so the password and the encrypted token may not
            // appear anywhere in the XML.
            Assert.DoesNotContain("pa55", xml);
            Assert.DoesNotContain("secret-token", xml);

            var copy = Persistence.DeserializeFromPersistedObjectXml<Config>(xml, true);
            Assert.Equal(config.Name, copy.Name);
            Assert.Equal(42, copy.Count);
            // Missing was never set, so a null int? stays null after the round trip rather than
            // becoming zero.
            Assert.Null(copy.Missing);
            Assert.Equal(Mode.Second, copy.Mode);
            Assert.Equal(config.When, copy.When);
            Assert.Equal(config.Tags, copy.Tags);
            Assert.Equal(["p1", "p2"], copy.Parts.ConvertAll(p => p.Value));
            Assert.True(Assert.IsType<SpecialPart>(copy.Parts[1]).Flag);
            Assert.True(Assert.IsType<SpecialPart>(copy.Main).Flag);
            Assert.Equal("pa55", AH.Unprotect(copy.Password));
            Assert.Equal("secret-token", copy.Token);
            Assert.Equal("hidden", copy.GetHidden());
            Assert.Null(copy.NotPersisted);
        }

        [Fact]
        public void RootNamesTheTypeAndItsAssembly()
        {
            var xml = Persistence.SerializeToPersistedObjectXml(new Part { Value = "v" });
            var root = XElement.Parse(xml);
            // The root's local name is an XML-encoded type name. DecodeName restores it, and
            // joining it with the Assembly attribute gives an assembly-qualified name that
            // Type.GetType must resolve to Part; the true argument makes a failed lookup throw
            // instead of returning null.
            Assert.Equal(typeof(Part), Type.GetType(XmlConvertName(root) + "," + (string)root.Attribute("Assembly"), true));

            Assert.True(Persistence.IsExactType<Part>(xml));
            // IsExactType is false when the XML holds the base type and a subtype is asked for,
            // while IsTypeOrSubclass accepts a subclass; text that isn't XML gives false rather
            // than an exception.
            Assert.False(Persistence.IsExactType<SpecialPart>(xml));
            var special = Persistence.SerializeToPersistedObjectXml(new SpecialPart());
            Assert.True(Persistence.IsTypeOrSubclass<Part>(special));
            Assert.False(Persistence.IsTypeOrSubclass<Config>(special));
            Assert.False(Persistence.IsExactType<Part>("not xml"));

            static string XmlConvertName(XElement e) => System.Xml.XmlConvert.DecodeName(e.Name.LocalName);
        }

        [Fact]
        public void WrongOrUnknownTypeFails()
        {
            var xml = Persistence.SerializeToPersistedObjectXml(new Part());
            // The strict read throws when a Part root is asked for as Config, while the Try form
            // returns false and leaves the out value null.
            Assert.ThrowsAny<Exception>(() => Persistence.DeserializeFromPersistedObjectXml<Config>(xml));
            Assert.False(Persistence.TryDeserializeFromPersistedObjectXml<Config>(xml, out var config));
            Assert.Null(config);
            // An unknown type or assembly, or null input, also gives false instead of throwing.
            Assert.False(Persistence.TryDeserializeFromPersistedObjectXml<Part>("<No.Such.Type Assembly=\"Nope\" />", out _, true));
            Assert.False(Persistence.TryDeserializeFromPersistedObjectXml<Part>(null, out _));
        }
    }
}
