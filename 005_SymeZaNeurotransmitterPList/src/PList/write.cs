using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using System.Xml;

namespace SymeZa.Neurotransmitter.PList
{
	/// <summary>
	/// This is a class to help write out XML files from a tree
	/// of elements.
	/// 
	/// The important methods are:
	///		Write(String, Element) // writes out a plist
	///		Write(Element) // returns a byte array
	/// </summary>
	public class PLWriter
	{
		public PLWriter()
		{
		}

        /// <summary>
        /// Writes the specified filename.
        /// </summary>
        /// <param name="filename">The filename to save too</param>
        /// <param name="root_element">The root element.</param>
        public void Write(string filename, PLElement root_element)
       	{
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            XmlWriter writer = XmlWriter.Create(filename, settings);

            Write(writer, root_element);

            writer.Close();
        }

        /// <summary>
        /// Writes the specified root_element.
        /// </summary>
        /// <param name="root_element">The root element.</param>
        /// <returns>the elements in plist XML format in a byte array</returns>
        public byte [] Write(PLElement root_element)
        {
            MemoryStream stream = new MemoryStream();
            
            // Default settings write UTF-8 with a byte order mark, and the mark is included in the
            // returned bytes.
            XmlWriter writer = XmlTextWriter.Create(stream);

            Write(writer, root_element);

            writer.Close();

            byte[] data = stream.ToArray();

            stream.Close();

            return data;
        }

        private void Write(XmlWriter writer, PLElement root_element)
        {
            writer.WriteStartDocument();
            // The public identifier and system URI are the standard Apple plist DOCTYPE that other
            // readers expect.
            writer.WriteDocType("plist", "-//Apple Computer//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);

            writer.WriteStartElement("plist");
            writer.WriteAttributeString("version", "1.0");

            WriteElement(writer, root_element);

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

		private void WriteElement(XmlWriter writer, PLElement element)
		{
			String name = element.ElementName;
			String value = element.ElementString;

			// Data is checked before the null test because its ElementString is non-null, and
			// WriteBase64 writes it without line breaks.
			if (name == "data")
			{
				PLData data = (PLData) element;
				writer.WriteStartElement(name);
				writer.WriteBase64(data.Data, 0, data.Data.Length);
				writer.WriteEndElement();
				return;
			}

			// Containers (array, dict) and booleans return null; for booleans the element name
			// itself is the true or false tag, with no children.
			if (value == null)
			{
				writer.WriteStartElement(name);

				if (element is PLArray)
				{
					PLArray array = (PLArray)element;

                    foreach (PLElement elem in array) {
						WriteElement(writer, elem);
					}
				}

				if (element is PLDictionary)
				{
					PLDictionary dict = (PLDictionary)element;

					foreach (KeyValuePair<string, PLElement> elem in dict)
					{
						writer.WriteElementString("key", elem.Key);
						WriteElement(writer, elem.Value);
					}
				}

				writer.WriteEndElement();

			} 
			else 
			{
				writer.WriteElementString(name, value);
			}
		}

	}

	/// <summary>
	/// This handles the heavy lifting of doing the parsing and pointing
	/// the parser to the DTD.  It is set up by PLReader.GetReaderSettings();
	/// every external resource resolves to the built-in plist DTD.
	/// </summary>
	internal class AppleDTDResolver : XmlResolver
	{
		private const string kPList1_0dtd =
@"<!ENTITY % plistObject ""(array | data | date | dict | real | integer | string | true | false )"" >
<!ELEMENT plist %plistObject;>
<!ATTLIST plist version CDATA ""1.0"" >

<!-- Collections -->
<!ELEMENT array (%plistObject;)*>
<!ELEMENT dict (key, %plistObject;)*>
<!ELEMENT key (#PCDATA)>

<!--- Primitive types -->
<!ELEMENT string (#PCDATA)>
<!ELEMENT data (#PCDATA)> <!-- Contents interpreted as Base-64 encoded -->
<!ELEMENT date (#PCDATA)> <!-- Contents should conform to a subset of ISO 8601 (in particular, YYYY '-' MM '-' DD 'T' HH ':' MM ':' SS 'Z'.  Smaller units may be omitted with a loss of precision) -->

<!-- Numerical primitives -->
<!ELEMENT true EMPTY>  <!-- Boolean constant true -->
<!ELEMENT false EMPTY> <!-- Boolean constant false -->
<!ELEMENT real (#PCDATA)> <!-- Contents should represent a floating point number matching (""+"" | ""-"")? d+ (""."" d*)? (""E"" (""+"" | ""-"") d+)? where d is a digit 0-9.  -->
<!ELEMENT integer (#PCDATA)> <!-- Contents should represent a (possibly signed) integer number in base 10 -->";
		/// <summary>
        /// Initializes a new instance of the <see cref="T:AppleDTDResolver"/> class.
        /// </summary>
		public AppleDTDResolver()
		{
		}

        /// <summary>
        /// Credentials are ignored.
        /// </summary>
        public override ICredentials Credentials
        {
            set { }
        }

        /// <summary>
        /// Resolves all external resources
        /// </summary>
		public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
		{
            // Every request, for any URI, gets a new stream over the embedded DTD text.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(kPList1_0dtd));
		}
	}

	public class PListException : ApplicationException
	{
		public PListException() : base()
		{
		}

		public PListException(String message) : base(message)
		{
		}
	}
}
