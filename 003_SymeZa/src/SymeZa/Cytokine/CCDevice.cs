using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Zeroconf;

namespace SymeZa.Cytokine
{
  // A cast device found by CCBrowser. It owns the device's connection, the CastPlay receiver
  // session launched on it and the audio socket server that the receiver plays from.
  public class CCDevice : IDisposable
  {
    const string kSourceID = "sender-0";
    const int kTimeoutMs = 10000;
    const int kPingIntervalMs = 5000;
    // The audio socket server resamples 10 ms blocks (441 frames) whole.
    const int kBlockSamples = 882;

    // The CastPlay receiver application that Connect launches; its registered ID is not in the
    // code, so the program sets it.
    public static string AppID { get; set; } = "CastPlay";

    readonly string _appLabel;
    readonly byte[] _appIcon;
    readonly ManualResetEvent _launched = new ManualResetEvent(false);
    readonly ManualResetEvent _ready = new ManualResetEvent(false);
    readonly ManualResetEvent _closed = new ManualResetEvent(false);
    readonly List<short> _pending = new List<short>();
    CCDeviceConnection _connection;
    CCAudioSocketServer _server;
    Timer _pingTimer;
    string _sessionID;
    string _transportID;
    float _volume = 1f;
    bool _muted;
    float _latencyOffset;

    public string Name { get; private set; }
    public string FullName { get; private set; }
    // The device's own identifier (TXT "id").
    public string DeviceID { get; private set; }
    public string Model { get; private set; }
    public IPAddress Address { get; private set; }
    public int Port { get; private set; }
    // Milliseconds the receiver holds audio before it plays, sent when its socket is named.
    public int Predelay { get; set; }
    // True from a successful Connect until Disconnect or Disconnected.
    public bool IsConnected { get; private set; }

    // The device closed the audio socket while connected; call Disconnect to release the rest.
    public event EventHandler Disconnected;
    public event EventHandler<Exception> ReceivedError;

    public CCDevice(IResolvableService service, string appLabel, byte[] appIcon)
    {
      _appLabel = appLabel;
      _appIcon = appIcon;
      FullName = service.FullName;
      Name = TxtValue(service, "fn") ?? service.Name;
      DeviceID = TxtValue(service, "id");
      Model = TxtValue(service, "md");
      IPAddress[] addresses = service.HostEntry.AddressList;
      Address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
      Port = service.UPort;
    }

    static string TxtValue(IResolvableService service, string key)
    {
      TxtRecordItem item = service.TxtRecord == null ? null : service.TxtRecord[key];
      return item == null ? null : item.ValueString;
    }

    public float Volume {
      get { return _volume; }
      set {
        _volume = value;
        if (_server != null) _server.Volume = value;
      }
    }

    public bool Muted {
      get { return _muted; }
      set {
        _muted = value;
        if (_server != null) _server.Muted = value;
      }
    }

    public float LatencyOffset {
      get { return _latencyOffset; }
      set {
        _latencyOffset = value;
        if (_server != null) _server.LatencyOffset = value;
      }
    }

    // Opens the connection, launches the receiver app, names the audio socket to it and returns
    // once the receiver plays from it; throws when any step fails or times out.
    public void Connect()
    {
      if (IsConnected) return;
      _launched.Reset();
      _ready.Reset();
      _closed.Reset();
      try {
        _connection = new CCDeviceConnection(Address, Port);
        _connection.MessageReceived += OnMessageReceived;
        _connection.SendMessage(new CCConnectMessage(kSourceID));
        _connection.SendMessage(new CCLaunchMessage(kSourceID, AppID));
        if (!_launched.WaitOne(kTimeoutMs) || _transportID == null)
          throw new IOException(Name + " did not launch " + AppID);
        _connection.SendMessage(new CCConnectMessage(kSourceID, _transportID));

        _server = new CCAudioSocketServer(_muted, _volume, _latencyOffset, _connection.LocalAddress);
        _server.AudioServerReady += (s, e) => _ready.Set();
        _server.AudioServerClosed += OnAudioServerClosed;
        _server.AudioServerReceivedError += OnAudioServerReceivedError;
        _connection.SendMessage(new CCCastPlayConnectMessage(kSourceID, _transportID, Model, Predelay, _server.Server, _server.Port));
        _pingTimer = new Timer(state => Ping(), null, kPingIntervalMs, kPingIntervalMs);
        if (WaitHandle.WaitAny(new WaitHandle[] { _ready, _closed }, kTimeoutMs) != 0)
          throw new IOException(Name + " did not play from the audio socket");
      } catch {
        Disconnect();
        throw;
      }
      IsConnected = true;
      if (_appIcon != null)
        _server.SetBadge(_appLabel, _appIcon);
      _server.Volume = _volume;
    }

    // Stops the receiver app and closes the audio socket and the connection.
    public void Disconnect()
    {
      IsConnected = false;
      _pingTimer?.Dispose();
      _pingTimer = null;
      if (_server != null) {
        _server.AudioServerClosed -= OnAudioServerClosed;
        _server.AudioServerReceivedError -= OnAudioServerReceivedError;
        _server.Dispose();
        _server = null;
      }
      if (_connection != null) {
        if (_sessionID != null)
          Send(new CCStopMessage(kSourceID, _sessionID));
        _connection.MessageReceived -= OnMessageReceived;
        _connection.Dispose();
        _connection = null;
      }
      _sessionID = null;
      _transportID = null;
      lock (_pending) _pending.Clear();
    }

    // 16-bit stereo 44.1 kHz samples of any length, sent on in 10 ms blocks while connected.
    public void ProcessAudio(short[] data, ulong timestamp, ushort seqNum)
    {
      lock (_pending) {
        _pending.AddRange(data);
        while (_pending.Count >= kBlockSamples) {
          short[] block = _pending.GetRange(0, kBlockSamples).ToArray();
          _pending.RemoveRange(0, kBlockSamples);
          CCAudioSocketServer server = _server;
          if (IsConnected && server != null)
            server.ProcessAudio(block, timestamp, seqNum);
        }
      }
    }

    public void UpdateMetadata(byte[] albumArt, string album, string artist, string title)
    {
      CCAudioSocketServer server = _server;
      if (IsConnected && server != null)
        server.UpdateMetadata(albumArt, album, artist, title);
    }

    void Ping()
    {
      Send(new CCPingMessage(kSourceID));
    }

    void Send(CCMessage msg)
    {
      try {
        _connection?.SendMessage(msg);
      } catch (Exception ex) {
        Logger.Write("Cast device {0}: could not send {1}: {2}", Name, msg.MessageType, ex.Message);
      }
    }

    // The launch is answered by a receiver status that lists the running app with its session
    // and the transport its messages go to.
    void OnMessageReceived(CCDeviceConnection sender, CCMessageEventArgs e)
    {
      CCMessage msg = e.Message;
      if (msg.MessageType == "LAUNCH_ERROR") {
        _launched.Set();
      } else if (msg.MessageType == "RECEIVER_STATUS") {
        IDictionary<string, object> status = msg.PayLoad["status"] as IDictionary<string, object>;
        IEnumerable apps = status == null ? null : status.GetValueOrDefault("applications") as IEnumerable;
        foreach (dynamic app in apps ?? new object[0]) {
          if ((string)app["appId"] == AppID) {
            _sessionID = (string)app["sessionId"];
            _transportID = (string)app["transportId"];
            _launched.Set();
          }
        }
      }
    }

    void OnAudioServerClosed(object sender, EventArgs e)
    {
      _closed.Set();
      if (!IsConnected) return;
      IsConnected = false;
      Disconnected?.Invoke(this, EventArgs.Empty);
    }

    void OnAudioServerReceivedError(object sender, Exception ex)
    {
      Logger.Write("Cast device {0}: audio socket error: {1}", Name, ex.Message);
      ReceivedError?.Invoke(this, ex);
    }

    public void Dispose()
    {
      Disconnect();
    }
  }
}
