using System;
using Newtonsoft.Json.Linq;

// SSR Message: Source Defaults Changed
// This is sent by the server to the client when the source defaults have changed.


namespace SymeZa.SlipstreamRemote
{
    /// <summary>
    /// Notice from the server that the source defaults have changed; it carries no data of its own.
    /// </summary>
    public class SSRSourceDefaultsChangedMessage : SSRRequestMessage
    {
        public SSRSourceDefaultsChangedMessage()
        {
            _request = "sourceDefaultsChanged";
        }

        public override String ToJSON()
        {
            // Since this message is sent by the server, it never needs a requestID.
            RequestID = null;

            return base.ToJSON();
        }

        public override void PopulateWithJSON(String json)
        {
            // Reads the error fields and request ID but only requires the request name.
            dynamic response = JObject.Parse(json);

            ErrorCode          = response.errorCode;
            ErrorExplanation   = response.errExplanation;
            Request            = response.request;
            RequestID          = response.requestID;

            // Do basic verification.
            if (Request == null)
                throw new SSRException("Invalid sourceDefaultsChanged message.");
        }
    }
}
