/*
 * Builds and parses the getSourceMetadata request: pairs in RequestedData go under
 * data.requestedData on output, are read back from JSON into the same dictionary, and can be read
 * as integers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SymeZa;

namespace SymeZa.SlipstreamRemote
{
	public class SSRGetSourceMetadataMessage : SSRRequestMessage
	{
		private Dictionary<string,object> _requestedData;
		public Dictionary<string,object> RequestedData
		{
			get { return _requestedData; }
			set { _requestedData = value; }
		}
		
		public SSRGetSourceMetadataMessage()
		{
			this._request = "getSourceMetadata";
			this._requestedData = new Dictionary<string,object>();
		}
		
		public override string ToJSON()
		{
			// An empty dictionary adds no requestedData entry, so the base payload is sent
			// unchanged.
			if( this._requestedData != null && this._requestedData.Count > 0 )
				this._data["requestedData"] = this._requestedData;
			return base.ToJSON();
		}
		
		public int? GetIntForKey( String theKey )
		{
			try
			{
				object obj = this._requestedData[theKey];
				// Converts through the string form, so a stored 42 or "42" both give 42; a missing
				// key, null value or non-numeric text throws and returns null.
				return (int?)Convert.ChangeType(obj.ToString(),typeof(int));
			}
			catch( Exception exc )
			{
				Logger.Write( "Exception converting value to int {0}", exc );
				return null;
			}
		}
		
		public override void PopulateWithJSON(string json)
		{
			dynamic dynObj = JObject.Parse(json);
			this.ErrorCode = dynObj.errorCode;
			this.ErrorExplanation = dynObj.errExplanation;
			this.Request = dynObj.request;
			this.RequestID = dynObj.requestID;
			
		    // Entries are added to the existing dictionary without clearing it, so keys already
		    // present stay.
		    foreach( dynamic setting in dynObj.data.requestedData )
		    {
		    	this.RequestedData[setting.Name] = setting.Value;
		    }
		    
		    // A message with no requestedData entries is rejected.
		    if( this.RequestID == null || this.Request == null || this.RequestedData == null || this.RequestedData.Keys.Count == 0)
		    	throw new SSRException("Invalid getSourceMetadata message.");
		}
	}
}
