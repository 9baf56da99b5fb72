/*
 * Builds and reads a remote-control-changed request with two optional flags. ToJSON adds only the
 * flags that have values to the inherited data map and clears RequestID before base serialization.
 * PopulateWithJSON fills every property from parsed JSON, then rejects messages missing the
 * request name or either flag.
 */
using System.Runtime.Remoting.Messaging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {
  public class SSRRemoteControlChangedRequestMessage : SSRRequestMessage {
    #region Public Properties

    public bool? CanConnect {
      get {
        return this._canConnect;
      }
      set {
        this._canConnect = value;
      }
    }

    public bool? CanRemoteControl {
      get {
        return this._canRemoteControl;
      }
      set {
        this._canRemoteControl = value;
      }
    }

    #endregion

    #region Private Instance Variables

    private bool? _canConnect;
    private bool? _canRemoteControl;

    #endregion

    #region Initialization

    public SSRRemoteControlChangedRequestMessage() {
      this._request = "remoteControlChangedRequest";

      this._canConnect = null;
      this._canRemoteControl = null;
    }

    #endregion

    #region Public Methods

    public override string ToJSON() {
      // Unset flags are left out rather than written as null: with only CanConnect = true, the
      // data gains just canConnect.
      if(this._canConnect.HasValue) {
        this._data["canConnect"] = this._canConnect;
      }

      if(this._canRemoteControl.HasValue) {
        this._data["canRemoteControl"] = this._canRemoteControl;
      }

      // RequestID is cleared on every serialization, so an identifier set earlier is not kept.
      this.RequestID = null;

      return base.ToJSON();
    }

    public override void PopulateWithJSON(string json) {
      dynamic infoMessage = Newtonsoft.Json.Linq.JObject.Parse(json);

      this.ErrorCode = infoMessage.errorCode;
      this.ErrorExplanation = infoMessage.errExplanation;
      this.Request = infoMessage.request;
      this.RequestID = infoMessage.requestID;

      this.CanConnect = infoMessage.data.canConnect;
      this.CanRemoteControl = infoMessage.data.canRemoteControl;

      // The checks run after assignment, so a rejected message still leaves the values it read on
      // this object.
      if(this.Request == null || this.CanConnect == null || this.CanRemoteControl == null) {
        throw new SSRException("Invalid remoteControlChangedRequest message.");
      }
    }

    #endregion
  }
}
