/*
 * Represents property list values as a tree of PLElement nodes: integer and real numbers, dates,
 * binary data, booleans, arrays and sorted dictionaries. Each node can render itself as indented
 * XML text through ToString, and exposes a tag name and text content through ElementName and
 * ElementString, which PLWriter uses to write XML. PLReader goes the other way in one forward pass
 * over an XmlReader: start tags create nodes, text nodes feed scalar nodes through Parse, and end
 * tags attach the finished node to the container beneath it. Two stacks carry the state of that
 * pass, one of open containers and one of dictionary keys awaiting their values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net;
using System.Net.Cache;
using System.Globalization;

namespace SymeZa.Neurotransmitter.PList
{
	/// <summary>
	/// This is the interface that all of the plist element classes
	/// implement.
	/// </summary>
	public interface PLElement
	{
		/// <summary>
		/// Tag name the element is written under; booleans return their value, true or false, as
		/// the tag.
		/// </summary>
		String ElementName { get; }
		/// <summary>
		/// Text content of scalar types; arrays, dictionaries and booleans return null, which
		/// PLWriter treats as a cue to write an element holding only children or nothing.
		/// </summary>
		String ElementString { get; }
		/// <summary>
		/// Reads the text found inside the element's tag; types that carry no text throw
		/// PListException.
		/// </summary>
		void Parse(String value);
	}

	public class PLNumber : PLElement
	{
		/// <summary>
		/// Chooses which of the two value fields is live and which tag the number writes.
		/// </summary>
		public enum PLNumberType
		{
			PLNumberIntegerType,
			PLNumberRealType
		}

		/// <summary>
		/// Only the field selected by mNumberType is meaningful; a setter switches the type but
		/// leaves the other field at its old value.
		/// </summary>
		private Int64 mNumberInteger;
		private double mNumberReal;
		private PLNumberType mNumberType;

		public PLNumber()
		{
			mNumberType = PLNumberType.PLNumberIntegerType;
			mNumberInteger = 0;
		}

		/// <summary>
		/// Used by PLReader, which knows the tag before the text, so that Parse later fills the
		/// matching field.
		/// </summary>
		public PLNumber(PLNumberType type)
		{
			mNumberType = type;
			mNumberInteger = 0;
		}

		public PLNumber(Int64 number)
		{
			mNumberType = PLNumberType.PLNumberIntegerType;
			mNumberInteger = number;
		}

		public PLNumber(double number)
		{
			mNumberType = PLNumberType.PLNumberRealType;
			mNumberReal = number;
		}

        public PLNumberType Type
        {
            get { return mNumberType; }
        }

        public Int64 Integer
        {
            get { return mNumberInteger; }
            set { mNumberType = PLNumberType.PLNumberIntegerType; mNumberInteger = value; }
        }

        public double Real
        {
            get { return mNumberReal; }
            set { mNumberType = PLNumberType.PLNumberRealType; mNumberReal = value; }
        }

		#region PLElement Members

        public override string ToString()
        {
            if (mNumberType == PLNumberType.PLNumberRealType) {
				// With the invariant culture 2.5 becomes <real>2.5</real> even where the local
				// decimal separator is a comma.
				return "<real>" + mNumberReal.ToString(CultureInfo.InvariantCulture) + "</real>";
			}
			return "<integer>" + mNumberInteger.ToString() + "</integer>";
        }

        public string ElementName
        {
            get {
                if (mNumberType == PLNumberType.PLNumberRealType) {
					return "real";
				}
				return "integer";
            }
        }

        public string ElementString
        {
            get
            {
                if (mNumberType == PLNumberType.PLNumberRealType)
                {
                    return mNumberReal.ToString(CultureInfo.InvariantCulture);
                }
                return mNumberInteger.ToString();
            }
        }

        /// <summary>
        /// Malformed text throws FormatException, and an integer outside the Int64 range throws
        /// OverflowException; neither is caught here.
        /// </summary>
        public void Parse(String value)
        {
            if (mNumberType == PLNumberType.PLNumberIntegerType)
            {
                // Integers use the current culture; reals are read and written with the
                // invariant culture so the decimal separator is always a period.
                mNumberInteger = Int64.Parse(value);
            }
            else
            {
                mNumberReal = Double.Parse(value, CultureInfo.InvariantCulture);
            }
        }

        #endregion
	}

	public class PLDate : PLElement
	{
		private DateTime mDate;

		public PLDate()
		{
			// Default is the current local time; output converts it to UTC.
			mDate = DateTime.Now;
		}

		public PLDate(DateTime date)
		{
			mDate = date;
		}

        public DateTime Date
        {
            get { return mDate; }
            set { mDate = value; }
        }

		#region PLElement Members

		public override string  ToString()
		{
			// The time is converted to UTC and written with a Z suffix.
			return "<date>" + mDate.ToUniversalTime().ToString("s") + "Z</date>";
		}

        public string ElementName
        {
            get { return "date"; }
        }

		public string ElementString
		{
			get {
				// Same text as ToString without the tags.
				return mDate.ToUniversalTime().ToString("s") + "Z";
			}
		}

		public void Parse(String value)
		{
			// Any one of these formats may match; the last one matches what ElementString writes.
			// A null provider means the current culture, text matching none throws
			// FormatException, and the result is returned as UTC.
			string [] formats = { "r", "s", "u", "yyyyMMddTHHmmss", "yyyy-MM-ddTHH:mm:ssZ" };
			mDate = DateTime.ParseExact(value, formats, null, DateTimeStyles.AdjustToUniversal);
		}

		#endregion
	}

	public class PLData : PLElement
	{
		private byte [] mData;

		public PLData()
		{
			// Empty array rather than null, so a default instance writes empty content.
			mData = new byte[0];
		}

		public PLData(byte [] data)
		{
			// Stores the caller's array itself, so later changes to it show up in the output.
			mData = data;
		}

		public byte [] Data
		{
			get { return mData; }
			set { mData = value; }
		}

		#region PLElement Members

		public override string ToString()
		{
            // InsertLineBreaks breaks the Base64 text every 76 characters.
            string b64 = Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks);
            return "<data>" + Environment.NewLine + b64 + "</data>";
		}

        public string ElementName
        {
            get { return "data"; }
        }

        public string ElementString
        {
            get {
                return Convert.ToBase64String(mData, Base64FormattingOptions.InsertLineBreaks);
            }
        }

		public void Parse(String value)
		{
			// Convert.FromBase64String skips whitespace, so the line-broken text from
			// ElementString reads back; invalid Base64 throws FormatException.
			mData = Convert.FromBase64String(value);
		}

		#endregion
	}

	public class PLArray : PLElement, IEnumerable<PLElement>
	{
        private List<PLElement> mList;

		public PLArray()
		{
			mList = new List<PLElement>();
		}

		public void Add(PLElement element)
		{
			mList.Add(element);
		}

		public PLElement this[int key]
		{
			get 
            {
				// An out-of-range index throws ArgumentOutOfRangeException.
				return mList[key];
			}
		}

        #region PLElement Members

		public override string ToString()
		{
			// Each child goes on its own line and the block is passed through
			// Utilities.IndentAllLines; an array holding 1 and true yields the lines
			// <integer>1</integer> and <true /> between <array> and </array>.
			String result = String.Empty;

			foreach (PLElement element in mList)
			{
				result += element.ToString();
				result += Environment.NewLine;
			}

			result = "<array>" + Environment.NewLine + Utilities.IndentAllLines(result) + "</array>";

			return result;
		}

        public string ElementName
        {
            get { return "array";  }
        }

        public string ElementString
        {
            get { return null; }
        }

		public void Parse(String value)
		{
			// The reader calls Parse only for text nodes, so stray text directly inside an array
			// makes reading fail with this exception.
			throw new PListException("Cannot parse an array!");
		}

		#endregion

        #region IEnumerable<PLElement> Members

        public IEnumerator<PLElement> GetEnumerator()
        {
            // Enumerates the live list; adding during enumeration makes the List enumerator throw.
            foreach (PLElement elem in mList)
            {
                yield return elem;
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

	public class PLDictionary : PLElement, IEnumerable<KeyValuePair<string, PLElement>>
	{
        /// <summary>
        /// Sorted storage means output order is key order, not insertion order.
        /// </summary>
        private SortedDictionary<string, PLElement> mDictionary;

		public PLDictionary()
		{
			mDictionary = new SortedDictionary<string, PLElement>();
		}

		public void Add(String key, PLElement element)
		{
			// A duplicate key throws ArgumentException; there is no replace.
			mDictionary.Add(key, element);
		}

		public PLElement this[String key]
		{
			get {
				// A missing key throws KeyNotFoundException; check ContainsKey first.
				return mDictionary[key];
			}
		}

		public bool ContainsKey(string key)
		{
			return mDictionary.ContainsKey(key);
		}

		#region PLElement Members

		public override string ToString()
		{
			String result = String.Empty;

			// Each entry becomes a key line followed by the value's own text.
			foreach (KeyValuePair<String, PLElement> element in mDictionary)
			{
				result += "<key>" + element.Key + "</key>";
				result += Environment.NewLine;
				result += element.Value.ToString();
				result += Environment.NewLine;
			}

			result = "<dict>" + Environment.NewLine + Utilities.IndentAllLines(result) + "</dict>";

			return result;
		}

        public string ElementName
        {
            get { return "dict"; }
        }

        public string ElementString
        {
            get { return null; }
        }

		public void Parse(String value)
		{
			throw new PListException("Cannot parse a dictionary!");
		}

		#endregion

        #region IEnumerable<KeyValuePair<string,PLElement>> Members

        public IEnumerator<KeyValuePair<string, PLElement>> GetEnumerator()
        {
            foreach (KeyValuePair<string, PLElement> kvp in mDictionary) {
                yield return kvp;
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

	public class PLBoolean : PLElement
	{
		private bool mBool;

		public PLBoolean()
		{
			mBool = false;
		}

		public PLBoolean(bool boolean)
		{
			mBool = boolean;
		}

        public bool Boolean
        {
            get { return mBool; }
            set { mBool = value; }
        }

		#region PLElement Members

		public override string ToString()
		{
			// The value lives in the tag name, so there is no text content.
			if (mBool) 
			{
				return "<true />";
			}
			return "<false />";
		}

		public string ElementName
        {
            get
            {
				if (mBool)
				{
					return "true";
				}
				return "false";
			}
		}

        public string ElementString
        {
            get { return null; }
        }

		public void Parse(String value)
		{
			// No text to parse; PLReader sets the value from the tag name when it creates the
			// node.
			throw new PListException("Cannot parse a boolean!");
		}

		#endregion
	}

	/// <summary>
	/// This is a class that is perfect for reading in list
	/// that were written by the PLWriter.
	/// </summary>
	public class PLReader
	{
		public PLReader()
		{
		}

		/// <summary>
		/// The stream wrapping the bytes is disposed once parsing ends.
		/// </summary>
		public PLElement Read(byte[] data)
		{
			XmlUrlResolver xr = new XmlUrlResolver();
			xr.Credentials = System.Net.CredentialCache.DefaultCredentials;

			XmlReaderSettings sets = GetReaderSettings();

			using (MemoryStream stream = new MemoryStream(data))
			{

				XmlReader reader = XmlTextReader.Create(stream, sets);
				PLElement element = Parse(reader);
				reader.Close();

				return element;
			}
		}

		/// <summary>
		/// Closing the XmlReader leaves the caller's StreamReader open, since CloseInput defaults
		/// to false.
		/// </summary>
		public PLElement Read(StreamReader streamReader)
		{
			XmlUrlResolver xr = new XmlUrlResolver();
			xr.Credentials = System.Net.CredentialCache.DefaultCredentials;

			XmlReaderSettings sets = GetReaderSettings();

			XmlReader reader = XmlTextReader.Create(streamReader, sets);
			PLElement element = Parse(reader);
			reader.Close();

			return element;
		}

		/// <summary>
		/// XmlReader.Create opens the path or URI itself, and closing the reader releases it.
		/// </summary>
		public PLElement Read(String filename)
		{	
			XmlUrlResolver xr = new XmlUrlResolver();
			xr.Credentials = System.Net.CredentialCache.DefaultCredentials;

            XmlReaderSettings sets = GetReaderSettings();

			XmlReader reader = XmlReader.Create(filename, sets);
			PLElement element = Parse(reader);
			reader.Close();

			return element;
		}

		// Set up the reader and use our custom URL resolver to resolve
		// Apple PList's properly with the .Net framework.
        public XmlReaderSettings GetReaderSettings()
        {
			// The default DtdProcessing.Prohibit would throw on the DOCTYPE that PLWriter writes;
			// Ignore skips it, and no validation runs.
			XmlReaderSettings result = new XmlReaderSettings();

			result.ValidationType = ValidationType.None;
			result.DtdProcessing = DtdProcessing.Ignore;
			// AppleDTDResolver answers every external resource request with its embedded DTD text.
			result.XmlResolver = new AppleDTDResolver();

			return result;
        }

		/// <summary>
		/// This method actually does the work of parsing the
		/// PList once the reader has been established.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <returns></returns>
		private PLElement Parse(XmlReader reader)
		{
            // True from a key start tag until its end tag, so the text in between is taken as a
            // key.
            Boolean keyScheduled = false;
            // Key texts waiting for the value that follows them.
            Stack<String> keyStack = new Stack<String>();
            
            // Node currently being built; null inside the plist wrapper and between a key and its
            // value.
            PLElement retObject = null;
			// Open containers whose children are still being read.
			Stack<PLElement> parents = new Stack<PLElement>();

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							// create a new element just because we found a start element
							if (retObject != null) {
								// Trace for <dict><key>a</key><integer>5</integer></dict>: the key
								// start tag pushes the dict and leaves the current node null; "a"
								// goes on keyStack; the key end tag only clears the flag; the
								// integer start tag pushes nothing because the current node is
								// null; the integer end tag pops the dict and adds "a" with 5; the
								// dict end tag finds no parent and returns the dict.
								parents.Push(retObject);
							}
							retObject = null;

							switch (reader.Name)
							{
								case "plist":
									// The wrapper makes no node, so the first real element becomes
									// the root.
									retObject = null;
									break;
								case "array":
									retObject = new PLArray();
									break;
								case "data":
									retObject = new PLData();
									break;
								case "date":
									retObject = new PLDate();
									break;
								case "dict":
									retObject = new PLDictionary();
									break;
								case "real":
									retObject = new PLNumber(PLNumber.PLNumberType.PLNumberRealType);
									break;
								case "integer":
									retObject = new PLNumber(PLNumber.PLNumberType.PLNumberIntegerType);
									break;
								case "string":
									retObject = new PLString();
									break;
								case "true":
									retObject = new PLBoolean(true);
									break;
								case "false":
									retObject = new PLBoolean(false);
									break;
								case "key":
									// Key is special, not created for the stack
									// because its in a Dictionary.
									keyScheduled = true;
									break;
								default:
									throw new PListException("Unknown plist element " + reader.Name);
							}

							// Self-closing tags such as <true/> produce no end tag node, so they
							// fall through to be attached right away.
							if (!reader.IsEmptyElement)
							{
								break;
							}
						}
						// no break here on purpose
						goto case XmlNodeType.EndElement;

					case XmlNodeType.EndElement:
						{
							// The dict was already pushed at the key's start tag, so nothing is
							// popped here.
							if (keyScheduled)
							{
								keyScheduled = false;
								break;
							}

							// Pop objects off the stack and add them to 
							// their parent.  The last object added to
							// the stack will be the last object returned.
							if (parents.Count > 0)
							{
								PLElement parent = parents.Pop();

                                if (parent is PLArray)
                                {
                                    PLArray parray = (PLArray)parent;
                                    parray.Add(retObject);
                                }
                                else if (parent is PLDictionary)
                                {
                                    PLDictionary pdict = (PLDictionary)parent;
                                    // Pops the most recently read key, the one just before this
                                    // value.
                                    String key = keyStack.Pop();
                                    pdict.Add(key, retObject);
                                }
                                else
                                {
                                    throw new PListException("Can't add to PList type " + parent.GetType());
                                }
                                // The parent becomes current again so the next sibling pushes it.
                                retObject = parent;
							} 
							else
							{
								// No parent left means the root is complete; it returns here, so
								// the closing plist tag is never read. An empty <plist/> also
								// returns null from here.
								return retObject;
							}
							break;
						}

					case XmlNodeType.Text:
						{
							if (keyScheduled)
							{
								keyStack.Push(reader.Value);
							}
							else 
							{
								// Text met directly inside an array, dictionary or boolean throws,
								// since their Parse rejects it.
								retObject.Parse(reader.Value);
							}
							break;
						}

					default:
						{
							// Whitespace, comments, declarations and the doctype are ignored.
							break;
						}
				}
			}

			// Reached only if the input ends before the root element closes.
			return null;
		}

		private static void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs e)
		{
			Console.WriteLine("Validation Error: {0}", e.Message);
		}
	}
}
