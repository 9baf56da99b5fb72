/*
 * Defines three Slipstream protocol messages on shared reply and request base classes: a
 * speaker-disconnect reply, an error reply and a DACP port request. Each reads incoming JSON by
 * dynamic member access on a parsed JObject, copying the common error fields plus an ID, and
 * throws SSRException when a required field is missing. The disconnect reply also copies its set
 * fields into the inherited _data before calling the base ToJSON.
 */
using System;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
    /// <summary>
    /// Class representing Slipstream's JSON reply message for
    /// disconnecting a speaker.
    /// </summary>
    public class SSRDisconnectSpeakerReplyMessage : SSRReplyMessage
    {
        /// <summary>
        /// Nullable so that a missing "success" field stays null instead of becoming false.
        /// </summary>
        private Nullable<Boolean> _success;
        private String _errorMessage;

        public Nullable<Boolean> Success
        {
            get { return _success; }
            set { _success = value; }
        }

        public String ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public SSRDisconnectSpeakerReplyMessage()
        {
            _success = null;
            _errorMessage = null;
        }

        public override String ToJSON()
        {
            // Only fields that are set are written, so an unset field adds no key and leaves any
            // existing _data entry unchanged.
            if(_success != null)
                _data["success"] = _success;
            if(_errorMessage != null)
                _data["errorMessage"] = _errorMessage;

            return base.ToJSON();
        }

        public override void PopulateWithJSON(String json)
        {
            dynamic jsonobj = JObject.Parse(json);

            ErrorCode = jsonobj.errorCode;
            ErrorExplanation = jsonobj.errExplanation;
            ReplyID = jsonobj.replyID;
            Success = jsonobj.data.success;
            ErrorMessage = jsonobj.data.errorMessage;

            // ReplyID and Success are required; ErrorMessage and the error fields may be absent
            // and stay null.
            if(ReplyID == null || Success == null)
                throw new SSRException("Invalid disconnectSpeakerReply message.");
        }
    }

    /// <summary>
    /// Class representing Slipstream's JSON reply message for
    /// errors.
    /// </summary>
    public class SSRErrorReplyMessage : SSRReplyMessage
    {
        public SSRErrorReplyMessage()
        {
            // empty constructor
        }

        public override void PopulateWithJSON(String json)
        {
            dynamic jsonobj = JObject.Parse(json);

            ErrorCode = jsonobj.errorCode;
            ErrorExplanation = jsonobj.errExplanation;
            ReplyID = jsonobj.replyID;

            // Only the reply ID is required here.
            if(ReplyID == null)
                throw new SSRException("Invalid errorReply message.");
        }
    }

    /// <summary>
    /// Class representing a Slipstream message requesting the DACP port.
    /// </summary>
    public class SSRGetDACPPortMessage : SSRRequestMessage
    {
        public SSRGetDACPPortMessage()
        {
            // PopulateWithJSON replaces this preset name with whatever the incoming JSON carries.
            _request = "getDACPPort";
        }

        public override void PopulateWithJSON(String json)
        {
            dynamic jsonobj = JObject.Parse(json);

            ErrorCode = jsonobj.errorCode;
            ErrorExplanation = jsonobj.errExplanation;
            Request = jsonobj.request;
            RequestID = jsonobj.requestID;

            // Both fields must be present, but the request name is not checked against
            // "getDACPPort".
            if(RequestID == null || Request == null)
                throw new SSRException("Invalid getDACPPort message.");
        }
    }
}
