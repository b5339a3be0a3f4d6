/*
 * A string dictionary whose indexer yields null for missing keys, serialized as one child element
 * per entry with the key as element name and the value as text; the caller writes the enclosing
 * element.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace PelsaNix
{
    public class PropertySet : Dictionary<string, string>, IXmlSerializable
    {
        /// <summary>
        /// Hides the base indexer, so the null-for-missing behavior applies only through a
        /// PropertySet reference; through a Dictionary reference a missing key still throws.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                if (!this.ContainsKey(key))
                    return null;
                return base[key];
            }
            set
            {
                base[key] = value;
            }
        }

        public bool Exists(string name)
        {
            return ContainsKey(name);
        }

        public string ItemValue(string name)
        {
            if (!ContainsKey(name))
                return null;

            return this[name];
        }

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty) return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                var name = reader.Name;
                var value = reader.ReadElementContentAsString();

                // Add throws on a repeated element name, where the indexer setter would overwrite.
                Add(name, value);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (string key in Keys)
            {
                // Null values are skipped, so those entries are gone after a round trip.
                if (this[key] != null)
                {
                    writer.WriteStartElement(key);
                    writer.WriteString(this[key]);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
