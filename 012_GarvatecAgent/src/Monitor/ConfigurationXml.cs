using System;
using System.Globalization;
using System.Xml;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Reads and writes the attributes of one element under the garvatec node of an app.config.
    /// </summary>
    internal sealed class ConfigurationXml
    {
        private readonly XmlElement m_Element;

        private ConfigurationXml(XmlElement element)
        {
            m_Element = element;
        }

        /// <summary>
        /// The named child of the garvatec node, or an empty one to read defaults from.
        /// </summary>
        public static ConfigurationXml Read(XmlNode garvatecNode, string name)
        {
            XmlElement element = garvatecNode == null ? null : garvatecNode.SelectSingleNode(name) as XmlElement;
            return new ConfigurationXml(element);
        }

        /// <summary>
        /// A fresh element in place of the named child of the garvatec node.
        /// </summary>
        public static ConfigurationXml Write(XmlNode garvatecNode, string name)
        {
            XmlNode old = garvatecNode.SelectSingleNode(name);
            XmlElement element = garvatecNode.OwnerDocument.CreateElement(name);
            if (old == null)
                garvatecNode.AppendChild(element);
            else
                garvatecNode.ReplaceChild(element, old);
            return new ConfigurationXml(element);
        }

        public string GetString(string name)
        {
            return m_Element != null && m_Element.HasAttribute(name) ? m_Element.GetAttribute(name) : null;
        }

        public bool GetBool(string name, bool defaultValue)
        {
            string value = GetString(name);
            return string.IsNullOrEmpty(value) ? defaultValue : bool.Parse(value);
        }

        public int GetInt(string name)
        {
            string value = GetString(name);
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public Version GetVersion(string name)
        {
            string value = GetString(name);
            return string.IsNullOrEmpty(value) ? null : new Version(value);
        }

        /// <summary>
        /// Sets the attribute; null and empty values are left out.
        /// </summary>
        public void Set(string name, object value)
        {
            string text = value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(text))
                m_Element.SetAttribute(name, text);
        }
    }
}
