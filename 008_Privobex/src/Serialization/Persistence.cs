using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>
    /// Writes an object's [Persistent] properties as XML and reads them back. The root element is named by the
    /// type's full name and has an Assembly attribute; simple values are attributes named by the property,
    /// collections and nested objects are child elements named by the property, holding Item elements for simple
    /// values and elements named like the root for objects. Null values are left out (an empty Item in a collection).
    /// Encrypted and SecureString values are stored AES-GCM encrypted with this user's persistence key.
    /// </summary>
    public static class Persistence
    {
        private const string AssemblyAttribute = "Assembly";
        private const string ItemElement = "Item";

        /// <summary>
        /// Finds a loaded type by "Full.Type.Name,AssemblyName", first in either mode (the extension loader sets it, so that an extension
        /// loaded again shadows its earlier load); without it, the first loaded assembly of the name is read.
        /// </summary>
        public static Func<string, Type> FindLoadedType { get; set; }

        public static string SerializeToPersistedObjectXml(this object obj) => obj == null ? null : WriteObject(XmlConvert.EncodeLocalName(obj.GetType().FullName), obj).ToString(SaveOptions.DisableFormatting);

        /// <summary>
        /// Reads the object back; null for empty XML. In safe mode the stored type is looked up only in
        /// assemblies already loaded, so stored data cannot make the process load an assembly.
        /// </summary>
        public static T DeserializeFromPersistedObjectXml<T>(this string xml, bool inSafeMode = false)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return default;

            var root = XElement.Parse(xml);
            var type = ResolveType(root, inSafeMode) ?? throw new SerializationException($"Type {DecodeName(root)} in assembly {(string)root.Attribute(AssemblyAttribute)} was not found.");
            if (!typeof(T).IsAssignableFrom(type))
                throw new SerializationException($"Type {type.FullName} is not a {typeof(T).FullName}.");

            return (T)ReadObject(root, type, inSafeMode);
        }
        public static bool TryDeserializeFromPersistedObjectXml<T>(string xml, out T value, bool inSafeMode = false)
        {
            try
            {
                value = DeserializeFromPersistedObjectXml<T>(xml, inSafeMode);
                return value != null;
            }
            catch
            {
                value = default;
                return false;
            }
        }

        /// <summary>
        /// True when the XML names exactly <typeparamref name="T"/>; nothing is loaded or created.
        /// </summary>
        public static bool IsExactType<T>(string xml)
        {
            var root = TryParse(xml);
            return root != null
                && DecodeName(root) == typeof(T).FullName
                && (string)root.Attribute(AssemblyAttribute) == typeof(T).Assembly.GetName().Name;
        }
        /// <summary>
        /// True when the XML names <typeparamref name="T"/> or a type derived from it among the loaded assemblies.
        /// </summary>
        public static bool IsTypeOrSubclass<T>(string xml)
        {
            var root = TryParse(xml);
            var type = root == null ? null : ResolveType(root, true);
            return type != null && typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// The [Persistent] properties of the type and its base types, the most derived first.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPersistentProperties(this Type type, bool includeNonPublic = true)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | (includeNonPublic ? BindingFlags.NonPublic : 0);
            var names = new HashSet<string>();
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var property in t.GetProperties(flags))
                {
                    if (property.GetIndexParameters().Length == 0 && property.IsDefined(typeof(PersistentAttribute), true) && names.Add(property.Name))
                        yield return property;
                }
            }
        }

        private static XElement WriteObject(string elementName, object obj)
        {
            var type = obj.GetType();
            var element = new XElement(elementName, new XAttribute(AssemblyAttribute, type.Assembly.GetName().Name));

            foreach (var property in GetPersistentProperties(type))
            {
                var value = property.GetValue(obj);
                if (value == null)
                    continue;

                if (IsSimple(property.PropertyType))
                    element.SetAttributeValue(property.Name, ToText(value, IsEncrypted(property)));
                else
                    element.Add(WriteValue(property.Name, value));
            }

            return element;
        }
        private static XElement WriteValue(string name, object value)
        {
            if (value is IEnumerable items && value is not string)
            {
                return new XElement(name, items.Cast<object>().Select(i => i == null ? new XElement(ItemElement)
                    : IsSimple(i.GetType()) ? new XElement(ItemElement, ToText(i, false))
                    : WriteObject(XmlConvert.EncodeLocalName(i.GetType().FullName), i)));
            }

            return new XElement(name, WriteObject(XmlConvert.EncodeLocalName(value.GetType().FullName), value));
        }

        private static object ReadObject(XElement element, Type type, bool inSafeMode)
        {
            var obj = Activator.CreateInstance(type, true);
            foreach (var property in GetPersistentProperties(type))
            {
                if (IsSimple(property.PropertyType))
                {
                    var attribute = element.Attribute(property.Name);
                    if (attribute != null)
                        SetValue(property, obj, FromText(attribute.Value, property.PropertyType, IsEncrypted(property)));
                }
                else
                {
                    var child = element.Element(property.Name);
                    if (child != null)
                        SetValue(property, obj, ReadValue(child, property.PropertyType, property.GetValue(obj), inSafeMode));
                }
            }

            return obj;
        }
        private static object ReadValue(XElement element, Type type, object current, bool inSafeMode)
        {
            var itemType = type.IsArray ? type.GetElementType() : type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
            if (itemType == null)
            {
                var inner = element.Elements().FirstOrDefault();
                return inner == null ? null : ReadObject(inner, ResolveType(inner, inSafeMode) ?? type, inSafeMode);
            }

            var items = element.Elements().Select(e => ReadItem(e, itemType, inSafeMode)).ToList();
            if (type.IsArray)
            {
                var array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                return array;
            }

            var list = (IList)(type.IsInterface ? Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType)) : current ?? Activator.CreateInstance(type));
            list.Clear();
            foreach (var item in items)
                list.Add(item);
            return list;
        }
        private static object ReadItem(XElement element, Type itemType, bool inSafeMode)
        {
            if (IsSimple(itemType))
                return element.IsEmpty ? null : FromText(element.Value, itemType, false);
            if (element.Name == ItemElement)
                return null;

            return ReadObject(element, ResolveType(element, inSafeMode) ?? itemType, inSafeMode);
        }
        private static void SetValue(PropertyInfo property, object obj, object value)
        {
            // a property without a setter keeps its value; a collection in it was filled in place
            if (property.CanWrite)
                property.SetValue(obj, value);
        }

        private static Type ResolveType(XElement element, bool inSafeMode)
        {
            var typeName = DecodeName(element);
            var assemblyName = (string)element.Attribute(AssemblyAttribute);
            if (assemblyName == null)
                return null;

            // a loaded type (an extension's, in its own load context) is found first; outside safe mode an assembly may then be loaded
            var loaded = FindLoadedType?.Invoke(typeName + "," + assemblyName) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == assemblyName)
                .Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null);
            return loaded ?? (inSafeMode ? null : Type.GetType(typeName + ", " + assemblyName, false));
        }
        private static string DecodeName(XElement element) => XmlConvert.DecodeName(element.Name.LocalName);
        private static XElement TryParse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try
            {
                return XElement.Parse(xml);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static bool IsEncrypted(PropertyInfo property) => property.GetCustomAttribute<PersistentAttribute>(true).Encrypted || property.PropertyType == typeof(SecureString);
        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
                || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(SecureString) || type == typeof(Uri) || type == typeof(Version);
        }
        private static string ToText(object value, bool encrypted)
        {
            var text = value switch
            {
                SecureString s => AH.Unprotect(s),
                byte[] b => Convert.ToBase64String(b),
                DateTime d => XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };

            return encrypted ? Protect(text) : text;
        }
        private static object FromText(string text, Type type, bool encrypted)
        {
            if (encrypted)
                text = Unprotect(text);

            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return text;
            if (type == typeof(SecureString))
                return AH.CreateSecureString(text);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(text);
            if (type == typeof(DateTime))
                return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private static string Protect(string text)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            var data = new byte[12 + 16 + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, 12));
            using var aes = new AesGcm(PersistenceKey.Value, 16);
            aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
            return Convert.ToBase64String(data);
        }
        private static string Unprotect(string text)
        {
            var data = Convert.FromBase64String(text);
            if (data.Length < 28)
                throw new CryptographicException("The encrypted value is too short.");

            var plain = new byte[data.Length - 28];
            using var aes = new AesGcm(PersistenceKey.Value, 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// 32 random bytes kept in the file of <see cref="Security.EncryptionKey"/>, made on first use and readable only by the user who made it.
        /// </summary>
        private static readonly Lazy<byte[]> PersistenceKey = new(() =>
        {
            var path = Security.EncryptionKey.KeyFilePath;
            if (File.Exists(path))
                return File.ReadAllBytes(path);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

            try
            {
                using var stream = new FileStream(path, options);
                stream.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                // another process made the key first
                return File.ReadAllBytes(path);
            }
        });
    }
}
