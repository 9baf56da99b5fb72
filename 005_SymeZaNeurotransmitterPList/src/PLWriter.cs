/*
 * Writes a tree of PLElement values to an indented UTF-8 XML property-list file. The public Write
 * opens the file, the private Write adds the declaration, doctype and plist wrapper, and
 * WriteElement walks the tree recursively. Data elements become base64 text, elements with a
 * string value become text elements, and the rest become containers filled from array items or
 * dictionary entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SymeZa.Neurotransmitter.PList {
    class PLWriter
    {
        internal PLWriter() {}

        internal void Write(string filename, PLElement root_element) {
            XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            this.Write(writer, root_element);
            writer.Close();
        }

        private void Write(XmlWriter writer, PLElement root_element) {
            writer.WriteStartDocument();
            writer.WriteDocType("plist", "-//Apple Computer//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);

            writer.WriteStartElement("plist");
            writer.WriteAttributeString("version", "1.0");

            this.WriteElement(writer, root_element);

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        private void WriteElement(XmlWriter writer, PLElement element) {
            string element_name = element.ElementName;
            string element_string = element.ElementString;

            // The cast assumes any element named "data" is a PLData; another type would throw
            // here.
            if (element_name == "data")
            {
                PLData plData = (PLData)element;

                writer.WriteStartElement(element_name);
                writer.WriteBase64(plData.Data, 0, plData.Data.Length);
                writer.WriteEndElement();
            }
            else if (element_string == null)
            {
                // A null ElementString marks a container. It is tried as an array and then as a
                // dictionary, and the failed cast is ignored, so an element of neither kind is
                // written empty.
                writer.WriteStartElement(element_name);
                try {
                    foreach (PLElement subelement in (PLArray)element) {
                        this.WriteElement(writer, subelement);
                    }
                }
                catch (InvalidCastException) {}

                try {
                    foreach (KeyValuePair<string, PLElement> subelement in (PLDictionary)element) {
                        // Each entry is written as a key element followed by its value element, in
                        // enumeration order.
                        writer.WriteElementString("key", subelement.Key);
                        this.WriteElement(writer, subelement.Value);
                    }
                }
                catch (InvalidCastException) {}

                writer.WriteEndElement();
            } else {
                writer.WriteElementString(element_name, element_string);
            }
        }
    }

}
