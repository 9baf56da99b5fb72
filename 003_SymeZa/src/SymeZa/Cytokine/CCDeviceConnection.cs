/*
 * Opens a TCP connection to a device, wraps it in TLS and starts a background thread that splits
 * the stream into length-prefixed frames. Each frame is parsed into a CCMessage and raised through
 * MessageReceived. SendMessage writes frames built by CCMessage.GetData. Dispose stops the reader
 * before it closes the stream and the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SymeZa.Cytokine
{
  // Represents a SSL connection to a Cast Device.
  public class CCDeviceConnection : IDisposable
  {
    SslStream _sslStream;
    /// <summary>
    /// Cleared by StopReading or by an I/O failure; it is volatile so the read thread sees the
    /// change.
    /// </summary>
    volatile bool _keepReading;
    Thread _readThread;
    TcpClient _client;
    bool disposedValue = false;
    public string LocalAddress { get; private set; }

    public delegate void MessageReceivedHandler(CCDeviceConnection sender, CCMessageEventArgs e);
    public event MessageReceivedHandler MessageReceived;

    //represents an SSL connection to a CC device.
    public CCDeviceConnection(IPAddress address, int port)
    {
      _client = new System.Net.Sockets.TcpClient();
      _client.Connect(address.ToString(), port);

      LocalAddress = _client.Client.LocalEndPoint.ToString();
      // leaveInnerStreamOpen is true, so disposing the SslStream leaves the network stream to be
      // closed with the client in Dispose.
      _sslStream = new System.Net.Security.SslStream(_client.GetStream(),
        true, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

      _sslStream.AuthenticateAsClient(address.ToString(), null, SslProtocols.Tls, false);
      StartReading();
    }

    public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return true;
    }

    public void StartReading()
    {
      _keepReading = true;
      _readThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Read));
      _readThread.IsBackground = true;
      _readThread.Start();
    }

    public void StopReading()
    {
      _keepReading = false;
      if (_readThread != null) {
        _readThread.Abort();
      }
      _readThread = null;
    }

    public void SendMessage(CCMessage msg)
    {
      Logger.Write("Sending CC Message {0}: {1}", msg.MessageType, msg);
      byte[] outBuffer = msg.GetData();

      int len = outBuffer.Length;
      // Holding the lock keeps frames from concurrent senders from interleaving on the stream.
      lock (_sslStream) {
        _sslStream.Write(outBuffer, 0, len);
      }
    }

    void Read()
    {
      const int SizeBufferLength = 4;

      byte[] _readBuffer = null;
      int _bytesRead = 0;
      uint _expected = 0;

      while (_keepReading) {
        // Each pass sleeps 250 ms and then does one step: it reads either the length prefix or one
        // Read of the body, so a large body can take several passes.
        System.Threading.Thread.Sleep(250);

        if (_sslStream.CanRead) {
          try {

            if (_readBuffer == null) {
              byte[] _readSize = new byte[SizeBufferLength];
              // Fills the array from the end, so the first byte received lands at index 3. On a
              // little-endian host, BitConverter then treats that byte as most significant; for
              // example, bytes 00 00 01 2C give 300.
              for (int i = SizeBufferLength - 1; i >= 0; i--) {
                int b = _sslStream.ReadByte();
                if (b < 0) {
                  throw new EndOfStreamException();
                }
                _readSize[i] = (byte)b;
              }
              _expected = BitConverter.ToUInt32(_readSize, 0);
              _readBuffer = new byte[_expected];
              _bytesRead = 0;
            } else {
              // Asks only for the bytes still missing. Read may return fewer, and those are added
              // up across passes.
              int length = (int)_expected - _bytesRead;
              int bytes = _sslStream.Read(_readBuffer, _bytesRead, length);
              if (bytes == 0 && length > 0) {
                throw new EndOfStreamException();
              }
              _bytesRead += bytes;

              if (_bytesRead == _expected) {
                CCMessage msg = new CCMessage(_readBuffer);
                MessageReceived?.Invoke(this, new CCMessageEventArgs(msg));

                // The reset sends the next pass back to reading a length prefix.
                _readBuffer = null;
                _expected = 0;
                _bytesRead = 0;
              }
            }
          } catch (Exception e) {
            System.Console.WriteLine(e);
            _readBuffer = null;
            _expected = 0;
            _bytesRead = 0;
            // Other errors reset the frame state and keep the loop running, but I/O and disposal
            // errors end it.
            if (e is IOException || e is ObjectDisposedException) {
              _keepReading = false;
            }
          }
        }
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue) {
        // StopReading runs only on an explicit Dispose, not from the finalizer.
        if (disposing) {
          // dispose managed state (managed objects).
          StopReading();
        }

        _sslStream?.Dispose();
        _sslStream = null;

        if (_client != null)
          _client.Close();

        disposedValue = true;
      }
    }

    ~CCDeviceConnection()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(false);
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
