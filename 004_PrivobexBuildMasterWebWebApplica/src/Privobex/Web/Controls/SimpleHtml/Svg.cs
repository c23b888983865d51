using System.Xml;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// Renders an SVG.
    /// </summary>
    public class Svg : Element
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Svg"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public Svg(string content)
            : base("svg")
        {
            // The content is inserted as raw markup, so it must already be valid SVG child markup.
            this.Controls.Add(new LiteralHtml(content, false));
        }

        /// <summary>
        /// Parses strings, i.e. SVG definitions.
        /// </summary>
        public static Svg Parse(string svg)
        {
            var document = new XmlDocument();
            // Throws XmlException when the input is not well-formed XML.
            document.LoadXml(svg);
            // Only the first svg element is used. Indexing throws if none exists.
            var node = document.GetElementsByTagName("svg")[0];
            // The inner markup is kept verbatim, and the outer element's attributes are copied one
            // by one below.
            var control = new Svg(node.InnerXml.ToString());
            {
                for (var i = 0; i < node.Attributes.Count; i++)
                {
                    var attribute = node.Attributes[i];
                    control.Attributes.Add(attribute.Name, attribute.Value);
                }
            }
            return control;
        }
    }
}
