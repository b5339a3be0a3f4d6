/*
 * A DataTable that serializes as one TableRow element per row with one child element per column,
 * and on reading creates each column the first time its element name appears, typed bool if that
 * value is true or false in any case, else string. Redeclaring IXmlSerializable makes these public
 * methods the interface implementation.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace PelsaNix
{
    public class SerializableTable : DataTable, IXmlSerializable
    {
        protected override XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty) return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("TableRow");
                var row = this.Rows.Add();

                while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
                {
                    var colName = reader.Name;
                    var valueAsString = reader.ReadElementContentAsString();
                    var valueAsLower = valueAsString?.ToLower();

                    if (!this.Columns.Contains(colName))
                    {
                        var type = valueAsLower == "true" || valueAsLower == "false" ? typeof(bool) : typeof(string);
                        this.Columns.Add(colName, type);
                    }

                    // In a bool column only "true" becomes true; any other text, such as "yes" in
                    // a later row, is stored as false.
                    if (valueAsLower == "true" && this.Columns[colName].DataType == typeof(bool))
                    {
                        row[colName] = true;
                    }
                    else
                    {
                        if (this.Columns[colName].DataType == typeof(bool))
                        {
                            row[colName] = false;
                        }
                        else
                        {
                            row[colName] = valueAsString;
                        }
                    }
                }
                reader.ReadEndElement();
                // Skips whitespace between TableRow elements so the loop test sees the next row or
                // the closing tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (DataRow row in this.Rows)
            {
                writer.WriteStartElement("TableRow");
                foreach (DataColumn col in this.Columns)
                {
                    var val = row[col];
                    // Unset cells hold DBNull, whose text is empty, so they are written as empty
                    // elements; bools write True or False, which reading lowercases back into a
                    // bool column.
                    writer.WriteElementString(col.ColumnName, val == null ? null : val.ToString());
                }
                writer.WriteEndElement();
            }
        }
    }
}
