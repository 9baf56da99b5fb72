using System;


namespace SymeZa.Neurotransmitter.PList
{
    /// <summary>
    /// Plist representation for a string
    /// </summary>
    public class PLString : PLElement
    {
        /// <summary>
        /// Value stored in the string element
        /// </summary>
        string mString;

        /// <summary>
        /// Constructor for empty string
        /// </summary>
        public PLString() { }


        /// <summary>
        /// Constructor for a string value
        /// </summary>
        /// <param name="str"></param>
        public PLString(string str)
        {
            mString = str;
        }


        /// <summary>
        /// set or get value stored in the string
        /// </summary>
        public string String
        {
            get { return mString; }
            set { mString = value; }
        }


        /// <summary>
        /// Produces the plist string for the string element
        /// </summary>
        /// <returns>string value in plist format</returns>
        public override string ToString()
        {
            // The value is inserted with '&', '<' and '>' escaped, and null gives
            // "<string></string>".
            return "<string>" + (mString == null ? null : mString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")) + "</string>";
        }

        #region IPListElement Members

        /// <summary>
        /// Element name of the string element: "string"
        /// </summary>
        public string ElementName
        {
            get { return "string"; }
        }


        /// <summary>
        /// Contents of the string is just the inner string
        /// </summary>
        public string ElementString
        {
            // Same value as String; null after the parameterless constructor.
            get { return mString; }
        }


        /// <summary>
        /// Sets the value to a custom string.
        /// </summary>
        /// <param name="value"></param>
        public void Parse(string value)
        {
            // Stores the raw text without unescaping or trimming.
            this.String = value;
        }

        #endregion
    }
}
