/*
 * Reads and writes XML property lists as trees of PLElement nodes. PLWriter walks a tree
 * recursively and emits the doctype, a plist root, and one XML element per node, writing
 * dictionaries as a key element followed by its value. PLReader builds the tree in one forward
 * pass over an XmlReader, keeping a stack of open containers and a stack of pending dictionary
 * keys. AppleDTDResolver answers every entity request with a built-in copy of the DTD text.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace SymeZa.AirTunes.Server.PList
{
	/// <summary>
	/// Node of a property list tree. ElementName is the XML tag. PLWriter treats a null
	/// ElementString as a container whose children are written instead, and PLReader passes the
	/// element's text to Parse.
	/// </summary>
	public interface PLElement
	{
		string ElementName
		{get;}
		string ElementString
		{get;}
		
		void Parse(string value);
	}

	/// <summary>
	/// Ignores the requested URI and always returns the embedded DTD from GetEntity.
	/// </summary>
	internal class AppleDTDResolver : XmlResolver
	{
		const string kPList1_0dtd =
			"<!ENTITY % plistObject \"(array | data | date | dict | real | integer | string | true | false )\" >\n" + 
			"<!ELEMENT plist %plistObject;>\n" + 
			"<!ATTLIST plist version CDATA \"1.0\" >\n" +
			"\n" + 
			"<!-- Collections -->\n" + 
			"<!ELEMENT array (%plistObject;)*>\n" + 
			"<!ELEMENT dict (key, %plistObject;)*>\n" + 
			"<!ELEMENT key (#PCDATA)>\n" + 
			"\n" +
			"<!--- Primitive types -->\n" + 
			"<!ELEMENT string (#PCDATA)>\n" + 
			"<!ELEMENT data (#PCDATA)> <!-- Contents interpreted as Base-64 encoded -->\n" + 
			"<!ELEMENT date (#PCDATA)> <!-- Contents should conform to a subset of ISO 8601 (in particular, YYYY '-' MM '-' DD 'T' HH ':' MM ':' SS 'Z'.  Smaller units may be omitted with a loss of precision) -->\n" + 
			"\n" +
			
			"<!-- Numerical primitives -->\n" + 
			"<!ELEMENT true EMPTY>  <!-- Boolean constant true -->\n" + 
			"<!ELEMENT false EMPTY> <!-- Boolean constant false -->\n" + 
			"<!ELEMENT real (#PCDATA)> <!-- Contents should represent a floating point number matching (\"+\" | \"-\")? d+ (\".\"d*)? (\"E\" (\"+\" | \"-\") d+)? where d is a digit 0-9.  -->\n" + 
			"<!ELEMENT integer (#PCDATA)> <!-- Contents should represent a (possibly signed) integer number in base 10 -->";
		
		public AppleDTDResolver()
		{}
		
		/// <summary>
		/// Credentials are accepted and discarded, because GetEntity opens no connection.
		/// </summary>
		public override System.Net.ICredentials Credentials
		{
			set
			{}
		}
		
		public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(kPList1_0dtd));
		}
	}

	public class PListException : ApplicationException
	{
		public PListException()
			: base()
		{}
		
		public PListException(String message)
			: base(message)
		{}
	}

	public class PLWriter
	{
		public PLWriter()
		{
		}
		
		public void Write(String filename, PLElement root_element)
		{
			XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			Write(writer, root_element);
			writer.Close();			
		}
		
		/// <summary>
		/// Closing the writer before ToArray flushes its buffered output into the stream, so the
		/// returned bytes hold the complete document. Unlike the file overload, this uses default
		/// formatting rather than indentation.
		/// </summary>
		public byte[] Write(PLElement root_element)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				XmlWriter writer = XmlWriter.Create(stream);			
				Write(writer, root_element);
				writer.Close();
				return stream.ToArray();
			}
		}
		
		private void Write(XmlWriter writer, PLElement root_element)
		{
			writer.WriteStartDocument();
			writer.WriteDocType("plist", "-//Apple Computer//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
			
			writer.WriteStartElement("plist");
			writer.WriteAttributeString("version", "1.0");
			WriteElement(writer, root_element);
			writer.WriteEndElement();
			
			writer.WriteEndDocument();
		}
		
		/// <summary>
		/// A data node is written as Base64 of its bytes. A null ElementString marks a container:
		/// array children are written in order, and dictionary entries as a key element then the
		/// value. Any other node becomes one element holding its text.
		/// </summary>
		private void WriteElement(XmlWriter writer, PLElement element)
		{
			String	element_name = element.ElementName;
			String	element_string = element.ElementString;
					
			if (element_name == "data")
			{
				PLData	pl_data = element as PLData;
				
				writer.WriteStartElement(element_name);
				writer.WriteBase64(pl_data.Data, 0, pl_data.Data.Length);
				writer.WriteEndElement();
				return;
			}
			
			if (element_string == null)
			{
				writer.WriteStartElement(element_name);
				
				if (element is PLArray)
				{		
					foreach (PLElement item in (PLArray)element)
						WriteElement(writer, item);
				}
				
				if (element is PLDictionary)
				{		
					foreach (KeyValuePair<string,PLElement> kvp in (PLDictionary)element)
					{
						writer.WriteElementString("key", kvp.Key);
						WriteElement(writer, kvp.Value);
					}	
				}
				
				writer.WriteEndElement();	
				return;
			}
			
			writer.WriteElementString(element_name, element_string);
		}
	}

	public class PLReader
	{
		public PLReader()
		{}
		
		public PLElement Read(byte[] data)
		{
			XmlResolver resolver = new XmlUrlResolver();
			resolver.Credentials = System.Net.CredentialCache.DefaultCredentials;
			XmlReaderSettings settings = this.GetReaderSettings();

			using (MemoryStream memoryStream = new MemoryStream(data))
			{
				XmlReader reader = XmlReader.Create(memoryStream, settings);
				
				PLElement result = Parse(reader);
				reader.Close();
					
				return result;
			}
		}
		
		public PLElement Read(StreamReader streamReader)
		{
			XmlResolver resolver = new XmlUrlResolver();
			resolver.Credentials = System.Net.CredentialCache.DefaultCredentials;
			XmlReaderSettings settings = this.GetReaderSettings();
			
			XmlReader reader = XmlReader.Create(streamReader, settings);
			PLElement result = Parse(reader);
			reader.Close();
			
			return result;
		}
		
		public PLElement Read(String filename)
		{
			XmlResolver resolver = new XmlUrlResolver();
			resolver.Credentials = System.Net.CredentialCache.DefaultCredentials;
			XmlReaderSettings settings = this.GetReaderSettings();

			XmlReader reader = XmlReader.Create(filename, settings);
			PLElement result = Parse(reader);
			reader.Close();
			
			return result;
		}
		
		/// <summary>
		/// DtdProcessing.Ignore skips the doctype instead of parsing or validating it. All three
		/// Read overloads use these settings.
		/// </summary>
		public XmlReaderSettings GetReaderSettings()
		{
			XmlReaderSettings settings = new XmlReaderSettings();
	        settings.ValidationType = ValidationType.None;
	        settings.DtdProcessing = DtdProcessing.Ignore;
	        settings.XmlResolver = new AppleDTDResolver();
	        return settings;
		}		
		
		#region Private Methods
		
		/// <summary>
		/// plElement is the node currently open, plElementStack holds its enclosing containers, and
		/// stringStack holds dictionary keys waiting for values. When an element ends, it is added
		/// to the popped parent, which becomes current again. With no parent left, the finished
		/// node is the root and is returned before the closing plist tag is read. For
		/// &lt;dict&gt;&lt;key&gt;a&lt;/key&gt;&lt;integer&gt;1&lt;/integer&gt;&lt;/dict&gt;, dict
		/// is pushed when key opens, "a" goes on stringStack, and integer becomes current. When
		/// integer ends it is added to dict under "a", and dict's end returns it.
		/// </summary>
		private PLElement Parse(XmlReader reader)
		{
			bool key = false;
			Stack<String> stringStack = new Stack<String>();
			PLElement plElement = null;
			Stack<PLElement> plElementStack = new Stack<PLElement>();
						
			while (reader.Read())
			{
				bool elementEnded = false;
				
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						// After a key element, plElement is null, so the value element that
						// follows pushes nothing and the dictionary stays on top of the stack.
						if (plElement != null)
							plElementStack.Push(plElement);
							 
						plElement = null;
					
						switch (reader.Name)
						{
							// The plist wrapper creates no node; the first element inside it
							// becomes the root.
							case "plist":
								plElement = null;
								break;
							case "array":
								plElement = new PLArray(); 
								break;
							case "data":
								plElement = new PLData(); 
								break;
							case "date":
								plElement = new PLDate(); 
								break;
							case "dict":
								plElement = new PLDictionary(); 
								break;
							case "real":
								plElement = new PLNumber(PLNumber.PLNumberType.PLNumberRealType); 
								break;
							case "integer":
								plElement = new PLNumber(PLNumber.PLNumberType.PLNumberIntegerType); 
								break;
							case "string":
								plElement = new PLString(); 
								break;
							case "true":
								plElement = new PLBoolean(true); 
								break;
							case "false":
								plElement = new PLBoolean(false); 
								break;
							case "key":
								key = true;
								break;
						
							default:
								throw new PListException("Unknown plist element " + reader.Name);
						}
						// Self-closing tags such as <true/> or <array/> produce no EndElement
						// node, so they are finished here.
						elementEnded = reader.IsEmptyElement;
						break;
					
					case XmlNodeType.EndElement:
						elementEnded = true;
						break;
					
					case XmlNodeType.Text:
							
						// Text inside a key is saved for the entry that follows; other text is
						// parsed by the current node.
						if (key)
							stringStack.Push(reader.Value);
						else
							plElement.Parse(reader.Value);
					
						break;
		        }
				
				if (!elementEnded)
					continue;
				
				// A closing key only clears the flag, and its text stays on stringStack until the
				// value ends.
				if (key)
				{
					key = false;
					continue;
				}
				
				if (plElementStack.Count > 0)
				{
					PLElement enclosingElement = plElementStack.Pop();
												
					if (enclosingElement is PLArray)
						((PLArray)enclosingElement).Add(plElement);
					else if (enclosingElement is PLDictionary)
						((PLDictionary)enclosingElement).Add(stringStack.Pop(), plElement);
					else
						throw new PListException("Can't add to PList type " + enclosingElement.GetType ());
					
					plElement = enclosingElement;
					continue;
				}
				
				return plElement;
			}
			
			// Reached when the input ends before any root element has closed.
			return null;
		}
		
		private static void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs e)
		{
			Console.WriteLine("Validation Error: {0}", e.Message);
		}
		
		#endregion
	}
}
