/*
 * Builds and reads the setSpeakerVolume request. Callers set LongIdentifier and Volume, and ToJSON
 * copies whichever of them are set into the inherited data object before the base class serializes
 * it. PopulateWithJSON fills the same properties back from parsed JSON and rejects it when
 * request, volume or identifier is absent.
 */
using System;
using Newtonsoft.Json.Linq;

// SSR Message: Set Speaker Volume.

namespace SymeZa.SlipstreamRemote
{
    public class SSRSetSpeakerVolumeMessage : SSRRequestMessage
    {
        private String _longIdentifier;
        /// <summary>
        /// Nullable so that an unset volume is left out of the JSON instead of being sent as zero.
        /// </summary>
        private float? _volume;
        
        public String LongIdentifier
        {
            get
            {
                return _longIdentifier;
            }

            set
            {
                _longIdentifier = value;
            }
        }
        public float? Volume
        {
            get
            {
                return _volume;
            }

            set
            {
                _volume = value;
            }
        }
        
        public SSRSetSpeakerVolumeMessage()
        {
            // Fixed request name. Both fields start null, so nothing is added to the data object
            // until a caller sets it.
            _request            = "setSpeakerVolume";
            _volume             = null;
            _longIdentifier     = null;
        }

        public override String ToJSON()
        {
            // Only values that have been set are written, so an unset property adds no key.
            if (_longIdentifier != null)
                _data["longIdentifier"] = _longIdentifier;

            if (_volume != null)
                _data["volume"] = _volume;

            RequestID = _requestID;

            return base.ToJSON();
        }

        public override void PopulateWithJSON(String json)
        {
            // Absent keys read as null through dynamic access, and the check below relies on that.
            dynamic response = JObject.Parse(json);

            ErrorCode          = response.errorCode;
            ErrorExplanation   = response.errExplanation;
            Request            = response.request;
            RequestID          = response.requestID;

            LongIdentifier     = response.data.longIdentifier;
            Volume             = response.data.volume;

            // Do basic verification.
            if (Request == null ||  Volume == null ||  LongIdentifier == null)
                throw new SSRException("Invalid setSpeakerVolume message.");

        }

    }
}
